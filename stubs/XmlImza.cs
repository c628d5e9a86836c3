/*
 * GİB e-Defter servisinin imza tarafı yerine geçer: WS-Security zarf imzasını GibIstemci.Zarf'ın
 * kurduğu biçimde doğrular, gelen beratın XAdES imzasını denetler ve GİB'in onay olarak eklediği
 * xades:CounterSignature'ı (beratın ds:SignatureValue'su üzerine) kendi anahtarıyla atar.
 * Kanonikleştirme programınkiyle aynı yoldan yapılır: eleman ayrı bir belgeye alınır, üstlerden
 * miras kalan ad alanı bildirimleri köke taşınır, sonra C14N / Exclusive C14N uygulanır.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace TaltaVik.Stubs;

public static class XmlImza
{
    public const string Ds = "http://www.w3.org/2000/09/xmldsig#";
    public const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
    public const string C14n = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    public const string ExcC14n = "http://www.w3.org/2001/10/xml-exc-c14n#";
    public const string Zarflanmis = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";

    /// <summary>Boşlukları koruyarak, DTD ve dış varlık çözmeden yükler.</summary>
    public static XmlDocument Yukle(string metin)
    {
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        using var okuyucu = XmlReader.Create(new StringReader(metin),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        doc.Load(okuyucu);
        return doc;
    }

    /// <summary>Elemanın üstlerinde bildirilmiş ad alanları (en yakın bildirim geçerli).</summary>
    public static Dictionary<string, string> KapsamdakiNamespaceler(XmlElement el)
    {
        var sonuc = new Dictionary<string, string>();
        for (var ust = el.ParentNode as XmlElement; ust is not null; ust = ust.ParentNode as XmlElement)
            foreach (XmlAttribute a in ust.Attributes)
            {
                if (a.Prefix == "xmlns") sonuc.TryAdd(a.LocalName, a.Value);
                else if (a.Name == "xmlns" && a.Value.Length > 0) sonuc.TryAdd("", a.Value);
            }
        return sonuc;
    }

    /// <summary>Eleman alt ağacını kanonikleştirir (ozel: Exclusive C14N, onekler: InclusiveNamespaces listesi).</summary>
    public static byte[] Eleman(XmlElement el, bool ozel, string? onekler = null)
    {
        var alt = new XmlDocument { PreserveWhitespace = true };
        var kok = (XmlElement)alt.ImportNode(el, true);
        alt.AppendChild(kok);
        foreach (var (onek, uri) in KapsamdakiNamespaceler(el))
        {
            var ad = onek.Length == 0 ? "xmlns" : "xmlns:" + onek;
            if (!kok.HasAttribute(ad)) kok.SetAttribute(ad, uri);
        }
        Transform t = ozel
            ? new XmlDsigExcC14NTransform(false, string.IsNullOrEmpty(onekler) ? null : onekler)
            : new XmlDsigC14NTransform(false);
        t.LoadInput(alt);
        return Oku((Stream)t.GetOutput(typeof(Stream)));
    }

    /// <summary>Belgenin, verilen imza elemanı çıkarılmış halinin C14N çıktısı (enveloped-signature).</summary>
    public static byte[] BelgeImzasiz(XmlDocument doc, XmlElement imza)
    {
        var kopya = (XmlDocument)doc.CloneNode(true);
        var yol = Yol(imza);
        var kopyaImza = Bul(kopya, yol);
        kopyaImza.ParentNode!.RemoveChild(kopyaImza);
        var t = new XmlDsigC14NTransform(false);
        t.LoadInput(kopya);
        return Oku((Stream)t.GetOutput(typeof(Stream)));
    }

    private static List<int> Yol(XmlNode n)
    {
        var yol = new List<int>();
        for (; n.ParentNode is not null; n = n.ParentNode)
        {
            var i = 0;
            for (var k = n.ParentNode.FirstChild; k != n; k = k!.NextSibling) i++;
            yol.Insert(0, i);
        }
        return yol;
    }

    private static XmlElement Bul(XmlDocument doc, List<int> yol)
    {
        XmlNode n = doc;
        foreach (var i in yol) n = n.ChildNodes[i]!;
        return (XmlElement)n;
    }

    private static byte[] Oku(Stream s)
    {
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    public static XmlElement? Cocuk(XmlElement e, string ns, string ad) =>
        e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == ad && c.NamespaceURI == ns);

    public static IEnumerable<XmlElement> Cocuklar(XmlElement e, string ns, string ad) =>
        e.ChildNodes.OfType<XmlElement>().Where(c => c.LocalName == ad && c.NamespaceURI == ns);

    public static byte[] Ozet(string algoritma, byte[] veri) => algoritma switch
    {
        "http://www.w3.org/2001/04/xmlenc#sha256" => SHA256.HashData(veri),
        "http://www.w3.org/2001/04/xmldsig-more#sha384" => SHA384.HashData(veri),
        "http://www.w3.org/2001/04/xmlenc#sha512" => SHA512.HashData(veri),
        "http://www.w3.org/2000/09/xmldsig#sha1" => SHA1.HashData(veri),
        _ => throw new CryptographicException("Desteklenmeyen özet yöntemi: " + algoritma),
    };

    /// <summary>İmza yöntemine göre SignedInfo özetini imzayla karşılaştırır (RSA PKCS#1 v1.5, ECDSA r||s).</summary>
    public static bool ImzaDogruMu(string yontem, byte[] signedInfo, byte[] imza, X509Certificate2 sertifika)
    {
        var (alg, ec) = yontem switch
        {
            "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" => (HashAlgorithmName.SHA256, false),
            "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384" => (HashAlgorithmName.SHA384, false),
            "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512" => (HashAlgorithmName.SHA512, false),
            "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256" => (HashAlgorithmName.SHA256, true),
            "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384" => (HashAlgorithmName.SHA384, true),
            "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512" => (HashAlgorithmName.SHA512, true),
            _ => throw new CryptographicException("Desteklenmeyen imza yöntemi: " + yontem),
        };
        if (ec)
        {
            using var e = sertifika.GetECDsaPublicKey() ?? throw new CryptographicException("Sertifikada EC anahtarı yok.");
            return e.VerifyData(signedInfo, imza, alg, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        using var r = sertifika.GetRSAPublicKey() ?? throw new CryptographicException("Sertifikada RSA anahtarı yok.");
        return r.VerifyData(signedInfo, imza, alg, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Id/ID/wsu:Id özniteliği verilen değer olan eleman.</summary>
    public static XmlElement? IdIleBul(XmlDocument doc, string id) =>
        doc.SelectNodes("//*")!.OfType<XmlElement>()
            .FirstOrDefault(e => e.Attributes.OfType<XmlAttribute>().Any(a => a.LocalName is "Id" or "ID" && a.Value == id));

    /// <summary>
    /// Bir XML-DSig/XAdES imzasını doğrular: her Reference özeti (URI="" zarflanmış belge, "#id" eleman)
    /// ve SignedInfo imzası, KeyInfo'daki sertifikayla. Hata yoksa sertifikayı döndürür.
    /// </summary>
    public static X509Certificate2 XadesDogrula(XmlDocument doc, XmlElement imza)
    {
        var si = Cocuk(imza, Ds, "SignedInfo") ?? throw new CryptographicException("SignedInfo yok.");
        var kanon = Cocuk(si, Ds, "CanonicalizationMethod")?.GetAttribute("Algorithm") ?? C14n;
        var yontem = Cocuk(si, Ds, "SignatureMethod")?.GetAttribute("Algorithm") ?? throw new CryptographicException("SignatureMethod yok.");
        var sertMetin = imza.SelectSingleNode("*[local-name()='KeyInfo']/*[local-name()='X509Data']/*[local-name()='X509Certificate']")?.InnerText
                        ?? throw new CryptographicException("KeyInfo içinde X509Certificate yok.");
        var sertifika = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Bosluksuz(sertMetin)));

        var referanslar = Cocuklar(si, Ds, "Reference").ToList();
        if (referanslar.Count == 0) throw new CryptographicException("Reference yok.");
        foreach (var r in referanslar)
        {
            var uri = r.GetAttribute("URI");
            var donusumler = r.SelectNodes("*[local-name()='Transforms']/*[local-name()='Transform']")!.OfType<XmlElement>()
                .Select(t => t.GetAttribute("Algorithm")).ToList();
            var ozelMi = donusumler.Contains(ExcC14n);
            byte[] veri;
            if (uri.Length == 0)
            {
                if (!donusumler.Contains(Zarflanmis)) throw new CryptographicException("URI=\"\" referansında enveloped-signature dönüşümü yok.");
                veri = BelgeImzasiz(doc, imza);
            }
            else if (uri.StartsWith('#'))
            {
                var hedef = IdIleBul(doc, uri[1..]) ?? throw new CryptographicException("Referans verilen eleman yok: " + uri);
                veri = Eleman(hedef, ozelMi);
            }
            else throw new CryptographicException("Desteklenmeyen referans: " + uri);
            var alg = Cocuk(r, Ds, "DigestMethod")?.GetAttribute("Algorithm") ?? "";
            var beklenen = Bosluksuz(Cocuk(r, Ds, "DigestValue")?.InnerText ?? "");
            if (Convert.ToBase64String(Ozet(alg, veri)) != beklenen)
                throw new CryptographicException($"Referans özeti uymuyor ({(uri.Length == 0 ? "belge" : uri)}).");
        }

        var imzaDegeri = Convert.FromBase64String(Bosluksuz(Cocuk(imza, Ds, "SignatureValue")?.InnerText ?? ""));
        var siKanonik = Eleman(si, kanon == ExcC14n);
        if (!ImzaDogruMu(yontem, siKanonik, imzaDegeri, sertifika))
            throw new CryptographicException("SignatureValue, KeyInfo'daki sertifikayla doğrulanamadı.");
        return sertifika;
    }

    public static string Bosluksuz(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Beratın (kökün çocuğu olan) ds:Signature'ının SignatureValue'su üzerine XAdES karşı imzası ekler.
    /// Özgün metin bayt bayt korunur: yalnız yeni parça ilgili kapanış etiketinin önüne yerleştirilir.
    /// </summary>
    public static string KarsiImzaEkle(string metin, RSA anahtar, X509Certificate2 sertifika)
    {
        var doc = Yukle(metin);
        var imza = Cocuk(doc.DocumentElement!, Ds, "Signature") ?? throw new CryptographicException("Beratta ds:Signature yok.");
        var sv = Cocuk(imza, Ds, "SignatureValue") ?? throw new CryptographicException("Beratta SignatureValue yok.");
        var svId = sv.GetAttribute("Id");
        if (svId.Length == 0) throw new CryptographicException("Beratın SignatureValue elemanında Id yok.");
        var qp = imza.SelectSingleNode(".//*[local-name()='QualifyingProperties' and namespace-uri()='" + Xades + "']") as XmlElement
                 ?? throw new CryptographicException("Beratta xades:QualifyingProperties yok.");
        var xOnek = qp.Prefix.Length > 0 ? qp.Prefix : "xades";
        XmlElement X(string ad) => doc.CreateElement(xOnek, ad, Xades);
        XmlElement D(string ad) => doc.CreateElement("ds", ad, Ds);

        // Yeni parçanın ekleneceği yer: var olan UnsignedSignatureProperties, UnsignedProperties ya da QP.
        var up = Cocuk(qp, Xades, "UnsignedProperties");
        var usp = up is null ? null : Cocuk(up, Xades, "UnsignedSignatureProperties");
        var cs = X("CounterSignature");
        XmlElement hedef, parca;
        if (usp is not null) { usp.AppendChild(cs); hedef = usp; parca = cs; }
        else if (up is not null) { var yeni = X("UnsignedSignatureProperties"); yeni.AppendChild(cs); up.AppendChild(yeni); hedef = up; parca = yeni; }
        else
        {
            var yeniUp = X("UnsignedProperties");
            var yeniUsp = X("UnsignedSignatureProperties");
            yeniUp.AppendChild(yeniUsp); yeniUsp.AppendChild(cs); qp.AppendChild(yeniUp);
            hedef = qp; parca = yeniUp;
        }

        var kimlik = "GIB-Signature-" + Guid.NewGuid().ToString("N");
        var s = (XmlElement)cs.AppendChild(D("Signature"))!;
        s.SetAttribute("xmlns:ds", Ds);
        s.SetAttribute("Id", kimlik);
        var si = (XmlElement)s.AppendChild(D("SignedInfo"))!;
        ((XmlElement)si.AppendChild(D("CanonicalizationMethod"))!).SetAttribute("Algorithm", C14n);
        ((XmlElement)si.AppendChild(D("SignatureMethod"))!).SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
        var r = (XmlElement)si.AppendChild(D("Reference"))!;
        r.SetAttribute("Id", kimlik + "-Reference");
        r.SetAttribute("Type", "http://uri.etsi.org/01903#CountersignedSignature");
        r.SetAttribute("URI", "#" + svId);
        ((XmlElement)r.AppendChild(D("Transforms"))!.AppendChild(D("Transform"))!).SetAttribute("Algorithm", C14n);
        ((XmlElement)r.AppendChild(D("DigestMethod"))!).SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");
        r.AppendChild(D("DigestValue"))!.InnerText = Convert.ToBase64String(SHA256.HashData(Eleman(sv, false)));
        var imzaDegeri = (XmlElement)s.AppendChild(D("SignatureValue"))!;
        imzaDegeri.SetAttribute("Id", kimlik + "-SignatureValue");
        var x509 = s.AppendChild(D("KeyInfo"))!.AppendChild(D("X509Data"))!;
        x509.AppendChild(D("X509Certificate"))!.InnerText = Convert.ToBase64String(sertifika.RawData);
        x509.AppendChild(D("X509SubjectName"))!.InnerText = sertifika.Subject;
        // SignedInfo son yerindeyken kanonikleştirilir; kapsamdaki ad alanları ekleme sonrası da aynı kalır.
        imzaDegeri.InnerText = Convert.ToBase64String(
            anahtar.SignData(Eleman(si, false), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        var kapanis = "</" + hedef.Name + ">";
        var yer = metin.LastIndexOf(kapanis, StringComparison.Ordinal);
        if (yer < 0) throw new CryptographicException(kapanis + " bulunamadı.");
        var sonuc = metin[..yer] + parca.OuterXml + metin[yer..];

        // Eklenen karşı imza, metnin son hali üzerinde yeniden doğrulanır.
        var kontrol = Yukle(sonuc);
        var ks = kontrol.GetElementsByTagName("CounterSignature", Xades).OfType<XmlElement>().Last();
        XadesDogrula(kontrol, Cocuk(ks, Ds, "Signature")!);
        return sonuc;
    }
}
