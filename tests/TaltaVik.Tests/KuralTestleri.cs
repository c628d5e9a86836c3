/*
 * Unit tests of parsing and rule helpers that need no server or process. They cover berat-period
 * inference and portal text, Garbebex error summaries, ledger file names, MIME splitting, non-XML
 * GİB replies, and WSDL contract fingerprints. Helper S builds a Sirket with fixed ids and the
 * 2026 date range, varying only the name, VKN, TCKN and legal form.
 */
using System.Text;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Gib;
using TaltaVik.Servis;

namespace TaltaVik.Tests;

public class KuralTestleri
{
    private static Sirket S(string ad, string? vkn, long? tckn = null, string? mahiyet = null) =>
        new(1, 1, ad, "01/01/2026", "31/12/2026", vkn, tckn, HukukiMahiyet: mahiyet);

    [Fact]
    public void Berat_donemi_hukuki_mahiyetten_ve_portal_metninden_bulunur()
    {
        // An Anonim Şirketi with a VKN is expected to be monthly. A Şahıs İşletmesi with a TCKN,
        // or a TCKN alone, is three-monthly. A VKN alone is monthly.
        Assert.Equal(BeratPeriyodu.Aylik, BeratDonemi.Tahmin(S("A", "1111111111", mahiyet: "Anonim Şirketi")));
        Assert.Equal(BeratPeriyodu.UcAylik, BeratDonemi.Tahmin(S("B", null, 12345678901, "Şahıs İşletmesi")));
        Assert.Equal(BeratPeriyodu.UcAylik, BeratDonemi.Tahmin(S("C", null, 12345678901)));
        Assert.Equal(BeratPeriyodu.Aylik, BeratDonemi.Tahmin(S("D", "2222222222")));
        Assert.StartsWith("3 Aylık · Nis", BeratDonemi.Metin(BeratPeriyodu.UcAylik, true, 5));
        Assert.EndsWith("(tahmin)", BeratDonemi.Metin(BeratPeriyodu.Aylik, true, 5));

        // ALFA's VKN is followed by "Aylık" on its own line, giving monthly. BETA's TCKN has "ÜÇ
        // AYLIK" on the same line, giving three-monthly. GAMA's "13 AYLIKLAR" yields no entry, and
        // company X's empty VKN adds nothing. That leaves exactly 2 keys, which are the VKN or
        // TCKN strings.
        var portal = "ALFA İNŞAAT LTD\n1111111111\n  Aylık  \nBETA\n22222222222 ÜÇ AYLIK\n3333333333 13 AYLIKLAR\n";
        var bulunan = BeratDonemi.PortalMetnindenOku(portal,
            [S("ALFA İNŞAAT", "1111111111"), S("BETA", null, 22222222222), S("GAMA", "3333333333"), S("X", "")]);
        Assert.Equal(BeratPeriyodu.Aylik, bulunan["1111111111"]);
        Assert.Equal(BeratPeriyodu.UcAylik, bulunan["22222222222"]);
        Assert.False(bulunan.ContainsKey("3333333333"));
        Assert.Equal(2, bulunan.Count);
    }

    [Fact]
    public void Garbebex_hatalari_fis_basina_okunur_ve_aciklanir()
    {
        // Two numbered errors for the same fiş 00013 merge into one line. The date 2026-01-07 is
        // rewritten as 07.01.2026, and the two explanations are joined with a comma before the
        // advice.
        var ozet = OnKontrol.HataOzeti("Hata. \n    1: gl-cor:entryHeader elemanı en az iki gl-cor:entryDetail elemanı içermelidir.\n  (Fiş No: 00013 Fiş Tarihi: 2026-01-07)" +
            "\n    2: gl-bus:totalDebit gl-bus:totalCredit eşit olmalıdır. (Fiş No: 00013 Fiş Tarihi: 2026-01-07)");
        Assert.Equal("Fiş 00013 (07.01.2026): fişte en az iki satır olmalı (tek satırlı fiş), borç ve alacak toplamı eşit değil → Garbebex'da fişi düzeltin", ozet);
        // Text that matches no fiş pattern comes back with its whitespace collapsed and trimmed.
        Assert.Equal("sunucu kapalı", OnKontrol.HataOzeti("  sunucu\n kapalı "));

        // The fiş numbers are pulled out in front of the guidance. A message with no known pattern
        // is returned unchanged.
        var belge = OnKontrol.GarbebexHatasiniAcikla("(00139) nolu fiş(ler) içinde ilgili belge tür , evrak no ve tarihi girilmelidir.");
        Assert.Contains("Fiş no: 00139.", belge);
        Assert.Contains("belge türü, belge (evrak) no ve belge tarihi girilmeli", belge);
        Assert.Contains("Fiş no: 00174, 00175. Garbebex'da bu fişlerde aynı kayda birden fazla belge",
            OnKontrol.GarbebexHatasiniAcikla("00174, 00175 nolu fiş(ler)de birden fazla belge mevcut."));
        Assert.Contains("\"GP\" belge türü", OnKontrol.GarbebexHatasiniAcikla("00348 nolu fiş içinde GP belge türünün tanımı yok."));
        Assert.Equal("Bağlantı koptu", OnKontrol.GarbebexHatasiniAcikla("Bağlantı koptu"));

        // Only the fiş-specific message counts as an error. A progress message and blank text do
        // not.
        Assert.True(GarbebexIstemci.HataMesajiMi("00348 nolu fiş içinde GP belge türünün tanımı yok."));
        Assert.False(GarbebexIstemci.HataMesajiMi("İşleminiz devam ediyor"));
        Assert.False(GarbebexIstemci.HataMesajiMi(" "));
    }

    [Fact]
    public void Dosya_adindan_defter_turu_ve_parca_okunur()
    {
        // Coz accepts a full path with the GIB- prefix and a .zip extension. It returns the
        // identifier, the period as an int, the type and the part.
        Assert.Equal(("1234567890", 202401, DefterTuru.YB, "000001"), DefterTuruYardimci.Coz(@"x\GIB-1234567890-202401-YB-000001.zip".Replace('\\', Path.DirectorySeparatorChar)));
        Assert.Equal(DefterTuru.K, DefterTuruYardimci.DosyaAdindan("12345678901-202612-K-000002.xml"));
        // A 3-digit identifier makes Coz return null, and an unknown type letter X makes
        // DosyaAdindan return null.
        Assert.Null(DefterTuruYardimci.Coz("123-202401-Y-000001.xml"));
        Assert.Null(DefterTuruYardimci.DosyaAdindan("1234567890-202401-X-000001.xml"));
    }

    [Fact]
    public void Mime_parcalari_content_id_ile_ayrilir_kapanis_ayracinda_durur()
    {
        // The preamble before the first delimiter is skipped, and a part without Content-ID is
        // dropped. Parsing stops at --S--, so the later "gec" part is ignored. Each body excludes
        // the CRLF that comes before the next delimiter.
        var govde = Encoding.ASCII.GetBytes("onsoz\r\n--S\r\nContent-Type: text/xml\r\nContent-ID: <kok>\r\n\r\n<a/>\r\n--S\r\n" +
            "Content-ID: <ek>\r\n\r\nPK\u0001\u0002\r\n--S\r\nbasliksiz\r\n--S--\r\nsonra\r\n--S\r\nContent-ID: <gec>\r\n\r\nx\r\n--S");
        var p = Mime.Parcala(govde, "S");
        Assert.Equal(["kok", "ek"], p.Select(x => x.Kimlik).ToArray());
        Assert.Equal("<a/>", Encoding.ASCII.GetString(p[0].Govde));
        Assert.Equal("PK\u0001\u0002", Encoding.ASCII.GetString(p[1].Govde));
    }

    [Fact]
    public void Xml_olmayan_gib_yaniti_okunur_ozetlenir()
    {
        // Status 503 gets a fixed message. For 500, the title and body text are kept, with style
        // and script content removed and entities decoded. A 404 with only whitespace gets the
        // generic message, and 200 characters are cut off with an ellipsis.
        Assert.Equal("GİB servisi şu an yanıt vermiyor (HTTP 503, geçici sunucu hatası)", GibIstemci.XmlOlmayanYanit(503, "<b>x</b>"));
        Assert.Equal("GİB sunucu hatası (HTTP 500): Error A & B",
            GibIstemci.XmlOlmayanYanit(500, "<html><style>p{}</style><title>Error</title><b>A &amp; B</b><script>x()</script></html>"));
        Assert.Equal("GİB beklenmeyen yanıt verdi (HTTP 404)", GibIstemci.XmlOlmayanYanit(404, "<p> </p>"));
        Assert.EndsWith("…", GibIstemci.XmlOlmayanYanit(400, new string('a', 200)));
    }

    /// <summary>
    /// The minimal contract has girisTip extend temel, adding a required element, an optional one
    /// with minOccurs 0, and a repeated nillable one.
    /// </summary>
    private const string Wsdl = """
        <definitions xmlns="http://schemas.xmlsoap.org/wsdl/" xmlns:xs="http://www.w3.org/2001/XMLSchema" xmlns:tns="urn:t"
                     xmlns:soap="http://schemas.xmlsoap.org/wsdl/soap/" targetNamespace="urn:t">
          <types><xs:schema targetNamespace="urn:t">
            <xs:complexType name="temel"><xs:sequence><xs:element name="token" type="xs:string"/></xs:sequence></xs:complexType>
            <xs:complexType name="girisTip"><xs:complexContent><xs:extension base="tns:temel"><xs:sequence>
              <xs:element name="kullanici" type="xs:string"/><xs:element name="not" type="xs:string" minOccurs="0"/>
              <xs:element name="liste" type="xs:string" maxOccurs="unbounded" nillable="true"/>
            </xs:sequence></xs:extension></xs:complexContent></xs:complexType>
            <xs:complexType name="cevapTip"><xs:sequence><xs:element name="responseCode" type="xs:int"/></xs:sequence></xs:complexType>
            <xs:element name="login" type="tns:girisTip"/><xs:element name="loginResponse" type="tns:cevapTip"/>
          </xs:schema></types>
          <message name="loginIstek"><part name="p" element="tns:login"/></message>
          <message name="loginCevap"><part name="p" element="tns:loginResponse"/></message>
          <portType name="P"><operation name="login"><input message="tns:loginIstek"/><output message="tns:loginCevap"/></operation></portType>
          <service name="S"><port name="p" binding="tns:B"><soap:address location="http://localhost/x"/></port></service>
        </definitions>
        """;

    [Fact]
    public void Sozlesme_cozulur_parmak_izi_ve_kritik_degisim_ayrilir()
    {
        var s = Sozlesme.Coz(Wsdl);
        // Islemler maps each operation to its input and output element names. TumAlanlar lists the
        // base type's fields before the extension's.
        Assert.Equal(("login", "loginResponse"), s.Islemler["login"]);
        Assert.Equal("http://localhost/x", s.Adres);
        Assert.Equal(["token", "kullanici", "not", "liste"], s.TumAlanlar(s.Elemanlar["login"]).Select(a => a.Ad).ToArray());
        var alanlar = s.TumAlanlar("girisTip").ToDictionary(a => a.Ad);
        Assert.True(alanlar["kullanici"].Zorunlu);
        Assert.False(alanlar["not"].Zorunlu);
        Assert.False(alanlar["liste"].Zorunlu);
        Assert.True(alanlar["liste"].Coklu);

        var eski = s.ParmakIzi();
        Assert.Contains("alan girisTip.kullanici : string zorunlu #0", eski);
        Assert.Contains("tip girisTip (taban: temel)", eski);
        Assert.Contains("namespace urn:t", eski);
        // Rapor parses a changed contract and splits the fingerprint differences into added and
        // removed lines. Adding an optional response element changes the contract without being
        // critical. Making the optional field required, or removing a required field, is critical,
        // and the unchanged contract reports no change.
        SozlesmeRaporu Rapor(string yeni)
        {
            var y = Sozlesme.Coz(yeni).ParmakIzi();
            return new("Garbebex", true, y.Except(eski).ToList(), eski.Except(y).ToList(), null);
        }
        var istegeBagli = Rapor(Wsdl.Replace("<xs:element name=\"responseCode\" type=\"xs:int\"/>",
            "<xs:element name=\"responseCode\" type=\"xs:int\"/><xs:element name=\"ek\" type=\"xs:string\" minOccurs=\"0\"/>"));
        Assert.True(istegeBagli.Degisti);
        Assert.False(istegeBagli.Kritik);
        Assert.True(Rapor(Wsdl.Replace("name=\"not\" type=\"xs:string\" minOccurs=\"0\"", "name=\"not\" type=\"xs:string\"")).Kritik);
        Assert.True(Rapor(Wsdl.Replace("<xs:element name=\"kullanici\" type=\"xs:string\"/>", "")).Kritik);
        Assert.False(Rapor(Wsdl).Degisti);
    }
}
