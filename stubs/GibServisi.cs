/*
 * GİB e-Defter web servisi (SOAP 1.2, WS-Security) yerine geçer. Her isteğin imzasını
 * GibIstemci.Zarf'ın kurduğu biçimde doğrular (BinarySecurityToken sertifikası, imzalı wsu:Timestamp
 * ve soap:Body, Exclusive C14N), paketleri gönderenin sertifikasıyla saklar, durumlarını birkaç
 * sorgu "işleniyor" gösterdikten sonra sonuçlandırır (imza, defter-berat eşleşmesi ve ay sırası
 * denetimi) ve onaylanan beratı kendi anahtarıyla karşı imzalayıp GIB-{paket}.zip olarak verir.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace TaltaVik.Stubs;

public sealed class GibServisi
{
    private const string Soap = "http://www.w3.org/2003/05/soap-envelope";
    private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string Tns = "http://webservice.edefter.gib.gov.tr/";
    private const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
    private const string Base64 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";
    private const string EDefter = "http://www.edefter.gov.tr";

    /// <summary>Hata kodları (Fault/Detail/code).</summary>
    private const int ImzaHatasi = 300, ZamanHatasi = 301, PaketGecersiz = 302, PaketVar = 303, PaketYok = 304, Yetki = 305, HazirDegil = 306, IstekHatasi = 307;

    private static readonly Regex PaketAdi = new(@"^(?<kimlik>\d{10,11})-(?<donem>\d{6})-(?<tur>YB|KB|DR)-(?<parca>\d{6})$");

    private sealed class Paket
    {
        public string Id = "", Kimlik = "", Tur = "", BeratAdi = "", BeratMetni = "";
        public int Donem;
        public byte[] Gonderen = [];
        public int Sorgu, Durum = -2;
        public string Aciklama = "Paket işleniyor.";
        public DateTime Alinma;
    }

    private readonly Dictionary<string, Paket> _paketler = new();
    /// <summary>Paket kimliği → pakette beratla gelen defterler (ad → metin).</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _defterler = new();
    private readonly Func<int> _islemeSorgusu;
    private readonly RSA _anahtar;
    public X509Certificate2 Sertifika { get; }
    public Sozlesme Sozlesme { get; }

    public GibServisi(Sozlesme sozlesme, Func<int> islemeSorgusu)
    {
        Sozlesme = sozlesme;
        _islemeSorgusu = islemeSorgusu;
        _anahtar = RSA.Create(2048);
        var istek = new CertificateRequest("CN=GIB e-Defter Taklidi, O=Gelir Idaresi Baskanligi (taklit), C=TR", _anahtar,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        Sertifika = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
    }

    private sealed class GibHatasi(int kod, string mesaj, bool gonderen = true) : Exception(mesaj)
    {
        public int Kod { get; } = kod;
        public bool Gonderen { get; } = gonderen;
    }

    public async Task Soap12(HttpContext ctx)
    {
        if (HttpMethods.IsGet(ctx.Request.Method)) { await Sozlesme.GetYanitla(ctx, "SOAP 1.2 isteği POST ile gönderilir; sözleşme ?wsdl adresinde.\n"); return; }
        byte[] ham;
        using (var m = new MemoryStream()) { await ctx.Request.Body.CopyToAsync(m); ham = m.ToArray(); }

        string islem = "?";
        try
        {
            XmlDocument doc;
            try { doc = XmlImza.Yukle(new UTF8Encoding(false, true).GetString(ham).TrimStart('\uFEFF')); }
            catch (Exception e) { throw new GibHatasi(IstekHatasi, "İstek XML olarak çözülemedi: " + e.Message); }
            var env = doc.DocumentElement!;
            if (env.LocalName != "Envelope" || env.NamespaceURI != Soap)
                throw new GibHatasi(IstekHatasi, "SOAP 1.2 zarfı (http://www.w3.org/2003/05/soap-envelope) bekleniyor.");
            var body = XmlImza.Cocuk(env, Soap, "Body") ?? throw new GibHatasi(IstekHatasi, "soap:Body yok.");
            var istek = body.ChildNodes.OfType<XmlElement>().FirstOrDefault() ?? throw new GibHatasi(IstekHatasi, "soap:Body boş.");
            islem = Sozlesme.Islem(istek.LocalName);

            var gonderen = ZarfiDogrula(env, body);

            XmlElement donus;
            lock (_paketler)
            {
                donus = islem switch
                {
                    "sendDocumentFile" => Gonder(istek, gonderen),
                    "getBatchStatus" => Durum(istek, gonderen),
                    "receiveDocumentFile" => BeratVer(istek, gonderen),
                    _ => throw new GibHatasi(IstekHatasi, $"'{istek.LocalName}' işlemi bu serviste yok."),
                };
            }
            await Yanit(ctx, islem, donus);
        }
        catch (GibHatasi h)
        {
            Log.Yaz("gib", $"{islem} → Fault [{h.Kod}] {h.Message}");
            await Fault(ctx, h);
        }
    }

    // ── WS-Security ───────────────────────────────────────────────────────
    /// <summary>
    /// Zarfın imzasını GibIstemci.Zarf'ın kurduğu biçimde doğrular ve gönderenin sertifikasını
    /// döndürür: BinarySecurityToken (X509v3, Base64Binary), süresi geçmemiş wsu:Timestamp,
    /// SignedInfo'da soap:Body ve Timestamp'e (wsu:Id) giden SHA-256 referansları (Exclusive C14N,
    /// InclusiveNamespaces önekleriyle), KeyInfo'da jetona giden SecurityTokenReference ve
    /// SignedInfo'nun Exclusive C14N çıktısı üzerine RSA-SHA256 (PKCS#1) ya da ECDSA-SHA256 (r||s) imza.
    /// </summary>
    private static X509Certificate2 ZarfiDogrula(XmlElement env, XmlElement body)
    {
        var header = XmlImza.Cocuk(env, Soap, "Header") ?? throw new GibHatasi(ImzaHatasi, "soap:Header (WS-Security) yok.");
        var sec = XmlImza.Cocuk(header, Wsse, "Security") ?? throw new GibHatasi(ImzaHatasi, "wsse:Security başlığı yok.");
        if (sec.GetAttribute("mustUnderstand", Soap) is not ("true" or "1"))
            throw new GibHatasi(ImzaHatasi, "wsse:Security soap:mustUnderstand=\"true\" taşımalı.");

        var tok = XmlImza.Cocuk(sec, Wsse, "BinarySecurityToken") ?? throw new GibHatasi(ImzaHatasi, "wsse:BinarySecurityToken yok.");
        if (tok.GetAttribute("ValueType") != X509v3 || tok.GetAttribute("EncodingType") != Base64)
            throw new GibHatasi(ImzaHatasi, "BinarySecurityToken X509v3 / Base64Binary olmalı.");
        X509Certificate2 sert;
        try { sert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(XmlImza.Bosluksuz(tok.InnerText))); }
        catch (Exception e) { throw new GibHatasi(ImzaHatasi, "BinarySecurityToken sertifikası okunamadı: " + e.Message); }
        var simdi = DateTime.Now;
        if (simdi < sert.NotBefore || simdi > sert.NotAfter)
            throw new GibHatasi(ImzaHatasi, $"İmza sertifikası geçerli değil ({sert.NotBefore:dd.MM.yyyy} - {sert.NotAfter:dd.MM.yyyy}).");

        var ts = XmlImza.Cocuk(sec, Wsu, "Timestamp") ?? throw new GibHatasi(ZamanHatasi, "wsu:Timestamp yok.");
        if (!DateTime.TryParse(XmlImza.Cocuk(ts, Wsu, "Created")?.InnerText, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var olusma)
            || !DateTime.TryParse(XmlImza.Cocuk(ts, Wsu, "Expires")?.InnerText, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var bitis))
            throw new GibHatasi(ZamanHatasi, "wsu:Timestamp Created/Expires okunamadı.");
        if (olusma > DateTime.UtcNow.AddMinutes(5)) throw new GibHatasi(ZamanHatasi, "wsu:Timestamp Created ileri bir zamanda.");
        if (bitis < DateTime.UtcNow) throw new GibHatasi(ZamanHatasi, "wsu:Timestamp süresi dolmuş (Expires geçmiş).");

        var sig = XmlImza.Cocuk(sec, XmlImza.Ds, "Signature") ?? throw new GibHatasi(ImzaHatasi, "ds:Signature yok.");
        var si = XmlImza.Cocuk(sig, XmlImza.Ds, "SignedInfo") ?? throw new GibHatasi(ImzaHatasi, "ds:SignedInfo yok.");
        var cm = XmlImza.Cocuk(si, XmlImza.Ds, "CanonicalizationMethod");
        if (cm?.GetAttribute("Algorithm") != XmlImza.ExcC14n)
            throw new GibHatasi(ImzaHatasi, "SignedInfo Exclusive C14N ile kanonikleştirilmeli.");
        var siOnekler = OnekListesi(cm);
        var yontem = XmlImza.Cocuk(si, XmlImza.Ds, "SignatureMethod")?.GetAttribute("Algorithm") ?? "";
        if (yontem is not ("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" or "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256"))
            throw new GibHatasi(ImzaHatasi, "İmza yöntemi RSA-SHA256 ya da ECDSA-SHA256 olmalı: " + yontem);

        var bodyId = body.GetAttribute("Id", Wsu);
        var tsId = ts.GetAttribute("Id", Wsu);
        var imzali = new HashSet<string>();
        foreach (var r in XmlImza.Cocuklar(si, XmlImza.Ds, "Reference"))
        {
            var uri = r.GetAttribute("URI");
            var id = uri.StartsWith('#') ? uri[1..] : throw new GibHatasi(ImzaHatasi, "Referans URI '#' ile başlamalı: " + uri);
            var hedef = id == bodyId && id.Length > 0 ? body : id == tsId && id.Length > 0 ? ts
                : throw new GibHatasi(ImzaHatasi, $"Referans {uri} soap:Body'ye ya da wsu:Timestamp'e gitmiyor.");
            var donusum = r.SelectSingleNode("*[local-name()='Transforms']/*[local-name()='Transform']") as XmlElement;
            if (donusum?.GetAttribute("Algorithm") != XmlImza.ExcC14n)
                throw new GibHatasi(ImzaHatasi, $"Referans {uri} Exclusive C14N dönüşümü taşımalı.");
            if (XmlImza.Cocuk(r, XmlImza.Ds, "DigestMethod")?.GetAttribute("Algorithm") != "http://www.w3.org/2001/04/xmlenc#sha256")
                throw new GibHatasi(ImzaHatasi, $"Referans {uri} SHA-256 özeti taşımalı.");
            var hesap = Convert.ToBase64String(SHA256.HashData(XmlImza.Eleman(hedef, true, OnekListesi(donusum))));
            if (hesap != XmlImza.Bosluksuz(XmlImza.Cocuk(r, XmlImza.Ds, "DigestValue")?.InnerText ?? ""))
                throw new GibHatasi(ImzaHatasi, $"WS-Security imzası doğrulanamadı: {(hedef == body ? "soap:Body" : "wsu:Timestamp")} özeti uymuyor.");
            imzali.Add(hedef == body ? "body" : "ts");
        }
        if (!imzali.Contains("body")) throw new GibHatasi(ImzaHatasi, "soap:Body imzalanmamış.");
        if (!imzali.Contains("ts")) throw new GibHatasi(ImzaHatasi, "wsu:Timestamp imzalanmamış.");

        var strRef = sig.SelectSingleNode("*[local-name()='KeyInfo']/*[local-name()='SecurityTokenReference']/*[local-name()='Reference']") as XmlElement;
        if (strRef?.GetAttribute("URI") != "#" + tok.GetAttribute("Id", Wsu))
            throw new GibHatasi(ImzaHatasi, "KeyInfo/SecurityTokenReference BinarySecurityToken'a gitmiyor.");

        byte[] imza;
        try { imza = Convert.FromBase64String(XmlImza.Bosluksuz(XmlImza.Cocuk(sig, XmlImza.Ds, "SignatureValue")?.InnerText ?? "")); }
        catch { throw new GibHatasi(ImzaHatasi, "SignatureValue base64 değil."); }
        bool dogru;
        try { dogru = XmlImza.ImzaDogruMu(yontem, XmlImza.Eleman(si, true, siOnekler), imza, sert); }
        catch (CryptographicException e) { throw new GibHatasi(ImzaHatasi, "WS-Security imzası doğrulanamadı: " + e.Message); }
        if (!dogru) throw new GibHatasi(ImzaHatasi, "WS-Security imzası doğrulanamadı: SignatureValue sertifikayla uyuşmuyor.");
        return sert;
    }

    private static string? OnekListesi(XmlElement ust) =>
        (ust.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "InclusiveNamespaces" && e.NamespaceURI == XmlImza.ExcC14n))
            ?.GetAttribute("PrefixList");

    private static string Parmak(X509Certificate2 c) => Convert.ToHexString(SHA256.HashData(c.RawData));

    private static string? Alan(XmlElement e, string ad) =>
        e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName.Equals(ad, StringComparison.OrdinalIgnoreCase))?.InnerText?.Trim();

    // ── işlemler ──────────────────────────────────────────────────────────
    private XmlElement Gonder(XmlElement istek, X509Certificate2 gonderen)
    {
        var ek = istek.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName.Equals("Attachment", StringComparison.OrdinalIgnoreCase))
                 ?? throw new GibHatasi(IstekHatasi, "Attachment yok.");
        var dosyaAdi = Path.GetFileName(Alan(ek, "fileName") ?? "");
        if (!dosyaAdi.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) throw new GibHatasi(PaketGecersiz, "Dosya adı .zip ile bitmeli: " + dosyaAdi);
        var id = Path.GetFileNameWithoutExtension(dosyaAdi);
        var m = PaketAdi.Match(id);
        if (!m.Success) throw new GibHatasi(PaketGecersiz, $"Paket adı {id} VKN/TCKN-yyyyAA-YB|KB|DR-000000 biçiminde değil.");
        byte[] zip;
        try { zip = Convert.FromBase64String(Alan(ek, "binaryData") ?? ""); }
        catch { throw new GibHatasi(PaketGecersiz, "binaryData base64 değil."); }

        // Paket: adıyla aynı adlı, kökün çocuğu ds:Signature olan berat ya da defter raporu.
        string beratMetni;
        var defterler = new Dictionary<string, string>();
        try
        {
            using var arsiv = new ZipArchive(new MemoryStream(zip));
            var berat = arsiv.Entries.FirstOrDefault(e => e.Name.Equals(id + ".xml", StringComparison.OrdinalIgnoreCase))
                        ?? throw new GibHatasi(PaketGecersiz, $"Paketin içinde {id}.xml yok.");
            beratMetni = Metin(berat);
            foreach (var e in arsiv.Entries.Where(e => e != berat && e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                defterler[e.Name] = Metin(e);
        }
        catch (InvalidDataException) { throw new GibHatasi(PaketGecersiz, "Paket ZIP değil."); }
        XmlDocument beratBelge;
        try { beratBelge = XmlImza.Yukle(beratMetni); }
        catch (XmlException e) { throw new GibHatasi(PaketGecersiz, $"{id}.xml okunamadı: {e.Message}"); }
        var kok = beratBelge.DocumentElement!;
        var beklenenKok = m.Groups["tur"].Value == "DR" ? "defterraporu" : "berat";
        if (kok.NamespaceURI != EDefter || kok.LocalName != beklenenKok)
            throw new GibHatasi(PaketGecersiz, $"{id}.xml bir {(beklenenKok == "berat" ? "berat" : "defter raporu")} değil (kök: {kok.Name}).");
        if (XmlImza.Cocuk(kok, XmlImza.Ds, "Signature") == null)
            throw new GibHatasi(PaketGecersiz, $"{id}.xml imzalı değil (kökte ds:Signature yok).");

        if (_paketler.TryGetValue(id, out var eski))
        {
            if (eski.Durum == 0) throw new GibHatasi(PaketVar, $"{id} paketi daha önce yüklenmiş ve işlenmiş.");
            if (eski.Durum == -2) throw new GibHatasi(PaketVar, $"{id} paketi işleniyor; sonucu beklenmeli.");
        }
        var p = new Paket
        {
            Id = id, Kimlik = m.Groups["kimlik"].Value, Donem = int.Parse(m.Groups["donem"].Value), Tur = m.Groups["tur"].Value,
            BeratAdi = id + ".xml", BeratMetni = beratMetni, Gonderen = SHA256.HashData(gonderen.RawData), Alinma = DateTime.Now,
        };
        _paketler[id] = p;
        _defterler[id] = defterler;
        Log.Yaz("gib", $"sendDocumentFile {id} ({zip.Length} bayt, {Icerik(defterler)}) ← {gonderen.GetNameInfo(X509NameType.SimpleName, false)}");
        return Donus(e => e.InnerText = $"{id} paketi alındı; işleme sırasına konuldu.");

        static string Icerik(Dictionary<string, string> d) => d.Count == 0 ? "yalnız berat" : "berat + " + string.Join(", ", d.Keys);
    }

    private static string Metin(ZipArchiveEntry e)
    {
        using var s = e.Open();
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    private Paket Sahipli(string? id, X509Certificate2 soran)
    {
        if (string.IsNullOrEmpty(id)) throw new GibHatasi(IstekHatasi, "paketID boş.");
        if (!_paketler.TryGetValue(id, out var p)) throw new GibHatasi(PaketYok, $"{id} paket bulunamadı.");
        if (!p.Gonderen.AsSpan().SequenceEqual(SHA256.HashData(soran.RawData)))
            throw new GibHatasi(Yetki, $"{id} paketini sorgulama yetkiniz yok (paketi başka bir sertifika göndermiş).");
        return p;
    }

    private XmlElement Durum(XmlElement istek, X509Certificate2 soran)
    {
        var p = Sahipli(Alan(istek, "paketID"), soran);
        if (p.Durum == -2 && ++p.Sorgu > _islemeSorgusu()) Isle(p);
        Log.Yaz("gib", $"getBatchStatus {p.Id} → {p.Durum} {p.Aciklama}");
        return Donus(r =>
        {
            Cocuk(r, "durumKodu", p.Durum.ToString());
            Cocuk(r, "durumAciklama", p.Aciklama);
            Cocuk(r, "paketKimligi", p.Id);
        });
    }

    /// <summary>
    /// Paketi sonuçlandırır: berat imzası, berattaki defter imza değerinin pakette gelen defterle
    /// eşleşmesi ve aynı mükellefin önceki ayının yevmiye beratının önce işlenmiş olması.
    /// </summary>
    private void Isle(Paket p)
    {
        var doc = XmlImza.Yukle(p.BeratMetni);
        var imza = XmlImza.Cocuk(doc.DocumentElement!, XmlImza.Ds, "Signature")!;
        try { XmlImza.XadesDogrula(doc, imza); }
        catch (Exception e) when (e is CryptographicException or FormatException) { Reddet(p, "Berat imzasi dogrulanamadi: " + e.Message); return; }

        if (p.Tur != "DR")
        {
            // Beratın son alanı (kökün çocuğu ds:SignatureValue) defterin imza değeridir.
            var defterImzasi = XmlImza.Bosluksuz(XmlImza.Cocuk(doc.DocumentElement!, XmlImza.Ds, "SignatureValue")?.InnerText ?? "");
            if (defterImzasi.Length == 0) { Reddet(p, "Beratta defterin imza degeri (ds:SignatureValue) yok."); return; }
            var defterAdi = p.BeratAdi.Replace(p.Tur == "YB" ? "-YB-" : "-KB-", p.Tur == "YB" ? "-Y-" : "-K-");
            if (_defterler[p.Id].TryGetValue(defterAdi, out var defter))
            {
                var dd = XmlImza.Yukle(defter);
                var di = XmlImza.Cocuk(dd.DocumentElement!, XmlImza.Ds, "Signature");
                var deger = di == null ? "" : XmlImza.Bosluksuz(XmlImza.Cocuk(di, XmlImza.Ds, "SignatureValue")?.InnerText ?? "");
                if (deger != defterImzasi) { Reddet(p, $"{defterAdi} beratta belirtilen defterle eslesmiyor."); return; }
            }

            // Ay sırası: mükellefin daha önceki bir ayına ait yevmiye beratı varsa bir önceki ayınki işlenmiş olmalı.
            var onceki = DateTime.ParseExact(p.Donem + "01", "yyyyMMdd", null).AddMonths(-1);
            var oncekiDonem = onceki.Year * 100 + onceki.Month;
            var dahaOnce = _paketler.Values.Where(x => x.Kimlik == p.Kimlik && x.Tur == "YB" && x.Donem < p.Donem).ToList();
            if (dahaOnce.Count > 0 && !dahaOnce.Any(x => x.Donem == oncekiDonem && x.Durum == 0))
            {
                Reddet(p, "Bir onceki doneme ait yuklenmis yevmiye berati bulunmamaktadir.");
                return;
            }
        }
        p.Durum = 0;
        p.Aciklama = "Paket basariyla islendi.";
    }

    private static void Reddet(Paket p, string neden)
    {
        p.Durum = -1;
        p.Aciklama = neden;
    }

    private XmlElement BeratVer(XmlElement istek, X509Certificate2 soran)
    {
        var p = Sahipli(Alan(istek, "PaketID"), soran);
        if (p.Durum != 0)
            throw new GibHatasi(HazirDegil, p.Durum == -2 ? $"{p.Id} paketi henüz işlenmedi." : $"{p.Id} paketi reddedildi: {p.Aciklama}");
        string onayli;
        try { onayli = XmlImza.KarsiImzaEkle(p.BeratMetni, _anahtar, Sertifika); }
        catch (CryptographicException e) { throw new GibHatasi(HazirDegil, "Berat onaylanamadı: " + e.Message, false); }
        byte[] zip;
        using (var bellek = new MemoryStream())
        {
            using (var arsiv = new ZipArchive(bellek, ZipArchiveMode.Create, true))
            {
                using var s = arsiv.CreateEntry("GIB-" + p.BeratAdi).Open();
                s.Write(new UTF8Encoding(false).GetBytes(onayli));
            }
            zip = bellek.ToArray();
        }
        Log.Yaz("gib", $"receiveDocumentFile {p.Id} → GIB-{p.Id}.zip ({zip.Length} bayt)");
        return Donus(r =>
        {
            Cocuk(r, "fileName", $"GIB-{p.Id}.zip");
            Cocuk(r, "binaryData", Convert.ToBase64String(zip));
        });
    }

    // ── cevaplar ──────────────────────────────────────────────────────────
    private readonly XmlDocument _cevapBelgesi = new();

    /// <summary>Cevabın &lt;return&gt; elemanı; içeriği doldur ile yazılır.</summary>
    private XmlElement Donus(Action<XmlElement> doldur)
    {
        var r = _cevapBelgesi.CreateElement("return");
        doldur(r);
        return r;
    }

    private static void Cocuk(XmlElement ust, string ad, string deger) =>
        ust.AppendChild(ust.OwnerDocument.CreateElement(ad))!.InnerText = deger;

    private async Task Yanit(HttpContext ctx, string islem, XmlElement donus)
    {
        var doc = new XmlDocument();
        var env = (XmlElement)doc.AppendChild(doc.CreateElement("soap", "Envelope", Soap))!;
        var body = env.AppendChild(doc.CreateElement("soap", "Body", Soap))!;
        var cevap = body.AppendChild(doc.CreateElement("tns", Sozlesme.Cikti(islem), Tns))!;
        cevap.AppendChild(doc.ImportNode(donus, true));
        ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
        await ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + doc.OuterXml);
    }

    private static async Task Fault(HttpContext ctx, GibHatasi h)
    {
        var doc = new XmlDocument();
        var env = (XmlElement)doc.AppendChild(doc.CreateElement("soap", "Envelope", Soap))!;
        var f = env.AppendChild(doc.CreateElement("soap", "Body", Soap))!.AppendChild(doc.CreateElement("soap", "Fault", Soap))!;
        f.AppendChild(doc.CreateElement("soap", "Code", Soap))!.AppendChild(doc.CreateElement("soap", "Value", Soap))!.InnerText =
            h.Gonderen ? "soap:Sender" : "soap:Receiver";
        var text = (XmlElement)f.AppendChild(doc.CreateElement("soap", "Reason", Soap))!.AppendChild(doc.CreateElement("soap", "Text", Soap))!;
        text.SetAttribute("xml:lang", "tr");
        text.InnerText = h.Message;
        var ayrinti = f.AppendChild(doc.CreateElement("soap", "Detail", Soap))!.AppendChild(doc.CreateElement("tns", "EDefterFault", Tns))!;
        ayrinti.AppendChild(doc.CreateElement("code"))!.InnerText = h.Kod.ToString();
        ayrinti.AppendChild(doc.CreateElement("message"))!.InnerText = h.Message;
        ctx.Response.StatusCode = h.Gonderen ? 400 : 500;
        ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
        await ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + doc.OuterXml);
    }
}
