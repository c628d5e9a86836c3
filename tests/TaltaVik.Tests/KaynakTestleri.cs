/*
 * Exercises the bundled resources in three ways. Schema and Schematron checks run on a signed
 * journal and its berat, and Schematron rule messages are checked for bad entries. The login
 * request built from the bundled WSDL is sent to a local TcpListener on a free port, which reads
 * one HTTP request by its Content-Length and replies with a login response built from the
 * contract's names. The test then checks the field order and the stored token.
 */
using System.Net;
using System.Xml.Linq;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Imza;
using TaltaVik.Servis;

namespace TaltaVik.Tests;

public class KaynakTestleri
{
    private static Task<string> Imzala(string govde, DefterTuru tur)
    {
        var imzaci = new TestImzaci();
        return new XadesImzalayici(imzaci, null).Imzala(DefterSablonu.Defter(govde, tur));
    }

    [Fact]
    public async Task Imzali_defter_ve_berati_sema_ve_schematrondan_gecer()
    {
        var defter = await Imzala(OrnekDefter.Yevmiye(), DefterTuru.Y);
        var deger = ImzaDogrulayici.Dogrula(defter).SignatureValue;
        var berat = await new XadesImzalayici(new TestImzaci(), null).Imzala(
            DefterSablonu.Berat(OrnekDefter.Berat(), DefterTuru.YB, deger, defter.Length));

        Assert.Empty(SemaDogrulayici.Dogrula(defter));
        Assert.Empty(SemaDogrulayici.Dogrula(defter.Replace("<gl-cor:accountMainDescription>", "<gl-cor:accountMainDescription xml:lang=\"tr\">")));
        Assert.Empty(SchematronDogrulayici.Dogrula(defter, DefterTuru.Y));
        Assert.Empty(SemaDogrulayici.Dogrula(berat));
        Assert.Empty(SchematronDogrulayici.Dogrula(berat, DefterTuru.YB));
        // Renaming entriesType in both tags keeps the XML well-formed, so a non-empty result shows
        // the schema itself rejects the unknown element.
        Assert.NotEmpty(SemaDogrulayici.Dogrula(defter.Replace("<gl-cor:entriesType>", "<gl-cor:entriesTypo>").Replace("</gl-cor:entriesType>", "</gl-cor:entriesTypo>")));
    }

    [Fact]
    public async Task Tek_satirli_ve_dengesiz_fis_kuralda_fis_adiyla_reddedilir()
    {
        var tekSatir = await Imzala(OrnekDefter.Yevmiye(fisler: [[("100", 10m, 'D'), ("600", 10m, 'C')], [("770", 5m, 'D')]]), DefterTuru.Y);
        // A debit of 10 against a credit of 9 leaves fiş 00001 unbalanced by 1.
        var dengesiz = await Imzala(OrnekDefter.Yevmiye(fisler: [[("100", 10m, 'D'), ("600", 9m, 'C')]]), DefterTuru.Y);

        Assert.Empty(SemaDogrulayici.Dogrula(tekSatir));
        var h1 = SchematronDogrulayici.Dogrula(tekSatir, DefterTuru.Y);
        Assert.Contains(h1, h => h.Contains("en az iki gl-cor:entryDetail") && h.Contains("Fiş No: 00002 Fiş Tarihi: 2026-01-02"));
        Assert.DoesNotContain(h1, h => h.Contains("00001") || h.Contains("kural hatası"));
        var h2 = SchematronDogrulayici.Dogrula(dengesiz, DefterTuru.Y);
        Assert.Contains(h2, h => h.Contains("totalCredit elemanının değerine") && h.Contains("Fiş No: 00001"));
        Assert.DoesNotContain(h2, h => h.Contains("kural hatası"));
    }

    [Fact]
    public async Task Giris_istegi_sozlesmedeki_alanlari_sozlesme_sirasiyla_tasir()
    {
        var sozlesme = Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl"));
        // Port 0 lets the operating system choose a free port. The active profile's SOAP URL
        // points at that port before the client is built.
        var dinleyici = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        dinleyici.Start();
        Profil.Aktif.Garbebex.SoapUrl = $"http://127.0.0.1:{((IPEndPoint)dinleyici.LocalEndpoint).Port}/";
        var istemci = new GarbebexIstemci(sozlesme);
        // Giris is started but not awaited yet, so the listener can accept and answer the request
        // first.
        var giris = istemci.Giris(42, "ali", "gizli", 2026, 3);

        using var baglanti = await dinleyici.AcceptTcpClientAsync();
        var akim = baglanti.GetStream();
        var okuyucu = new StreamReader(akim, System.Text.Encoding.UTF8);
        int uzunluk = 0;
        // Header lines are read up to the empty line, and only Content-Length is kept to size the
        // body.
        for (string? satir; (satir = await okuyucu.ReadLineAsync()) is { Length: > 0 };)
            if (satir.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) uzunluk = int.Parse(satir.Substring(15).Trim());
        var govde = new char[uzunluk];
        // ReadAsync can return fewer chars than requested, so the loop continues until uzunluk
        // chars have been read.
        for (int n = 0; n < uzunluk;) n += await okuyucu.ReadAsync(govde, n, uzunluk - n);
        // The request element is the one named as the login operation's input in the contract;
        // TrimEnd drops any unfilled zero chars at the buffer's end.
        var istek = XDocument.Parse(new string(govde).TrimEnd('\0')).Descendants().First(e => e.Name.LocalName == sozlesme.Islemler["login"].Girdi);
        var cevap = System.Text.Encoding.UTF8.GetBytes($"""
            <soapenv:Envelope xmlns:soapenv="http://schemas.xmlsoap.org/soap/envelope/"><soapenv:Body>
            <g:{sozlesme.Islemler["login"].Cikti} xmlns:g="{sozlesme.HedefNamespace}"><responseCode>0</responseCode><token>T1</token></g:{sozlesme.Islemler["login"].Cikti}>
            </soapenv:Body></soapenv:Envelope>
            """);
        // Connection: close and an exact Content-Length let the client finish reading the reply.
        var baslik = System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {cevap.Length}\r\nConnection: close\r\n\r\n");
        await akim.WriteAsync([.. baslik, .. cevap], 0, baslik.Length + cevap.Length);
        await giris;
        dinleyici.Stop();

        var gonderilen = istek.Elements().Select(e => e.Name.LocalName).ToList();
        var sira = sozlesme.TumAlanlar(sozlesme.Elemanlar[istek.Name.LocalName]).Select(a => a.Ad).ToList();
        // Sorting by contract order must give exactly these six fields, so none may be missing or
        // extra; the next assertion also requires that they were sent in that order.
        Assert.Equal(["musteriId", "kullaniciAdi", "parola", "yil", "ay", "versiyon"], gonderilen.OrderBy(sira.IndexOf));
        Assert.Equal(gonderilen.OrderBy(sira.IndexOf), gonderilen);
        // Month 3 must be sent zero-padded to two digits.
        Assert.Equal("03", istek.Elements().Single(e => e.Name.LocalName == "ay").Value);
        Assert.Equal("T1", istemci.Token);
    }
}
