/*
 * Builds WS-Security signed SOAP 1.2 requests for GİB's upload, status and receipt operations,
 * posts them, and turns the replies into XML or readable errors. Every public call goes through
 * Cagir, which gets a signed envelope from Zarf, posts it, splits MTOM multipart replies into the
 * SOAP part and attachments keyed by content id, and turns faults into EDefterHatasi. Zarf builds
 * the body first and then the security header, because the body and timestamp digests are taken
 * before SignedInfo is signed. Gonder and BeratIndir first require direct sending to be enabled in
 * the settings.
 */
namespace TaltaVik.Gib;

using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using TaltaVik.Core;
using TaltaVik.Imza;

/// <summary>GİB WSDL servisleri (sendDocumentFile / getBatchStatus / receiveDocumentFile) için SOAP 1.2 istemcisi.</summary>
public class GibIstemci
{
    /// <summary>
    /// Supplies the certificate, the key type, and the signature over the SignedInfo digest; it is
    /// used only inside Zarf.
    /// </summary>
    private readonly IImzaci imzaci;

    public GibIstemci(IImzaci imzaci) => this.imzaci = imzaci;

    /// <summary>
    /// Sends the zip as base64 inside an Attachment element and returns the package id taken from
    /// the file name, not from the reply.
    /// </summary>
    public async Task<string> Gonder(string zipYolu, CancellationToken iptal = default)
    {
        // Throws before any file is read or any request is made when direct sending is turned off.
        Kontrol();
        var ad = Path.GetFileName(zipYolu);
        var yanit = await Cagir("sendDocumentFile", "urn:SendDocumentFile", istek =>
        {
            var att = Ekle(istek, "Attachment");
            Ekle(att, "fileName").InnerText = ad;
            Ekle(att, "binaryData").InnerText = Convert.ToBase64String(File.ReadAllBytes(zipYolu));
        }, iptal);
        // Reads the reply's return element as text; when it is missing, msg becomes empty and the
        // log line has no suffix.
        var msg = yanit.Xml.SelectSingleNode("//*[local-name()='return']")?.InnerText?.Trim() ?? "";
        // For example, a path ending in "X-1.zip" gives the id "X-1".
        var kimlik = PaketKimligi(zipYolu);
        // Hands the path and the reply text to GibKayit only after Cagir returned without a fault
        // or HTTP error.
        GibKayit.Gonderildi(zipYolu, msg);
        Log.Basari("GİB'e gönderildi: " + ad + (msg.Length > 0 ? " — " + msg : ""));
        return kimlik;
    }

    /// <summary>Paket kimliği, zip dosyasının uzantısız adıdır.</summary>
    public static string PaketKimligi(string zipYolu) => Path.GetFileNameWithoutExtension(zipYolu);

    /// <summary>
    /// Queries a batch by package id and maps the direct children of the return element into a
    /// GibDurum.
    /// </summary>
    public async Task<GibDurum> Durum(string paketId, CancellationToken iptal = default)
    {
        var yanit = await Cagir("getBatchStatus", "urn:GetBatchStatus", istek =>
            Ekle(istek, "paketID").InnerText = paketId, iptal);
        var r = yanit.Xml.SelectSingleNode("//*[local-name()='return']")
                ?? throw new EDefterHatasi("GİB durum yanıtı boş.");
        var kod = r.SelectSingleNode("*[local-name()='durumKodu']")?.InnerText;
        string? Al(string n) => r.SelectSingleNode("*[local-name()='" + n + "']")?.InnerText;
        // A missing or non-numeric durumKodu becomes -1, a missing durumAciklama becomes an empty
        // string, and paketKimligi may stay null.
        return new GibDurum(int.TryParse(kod, out var k) ? k : -1, Al("durumAciklama") ?? "",
            Al("paketKimligi"));
    }

    /// <summary>GİB'den berat paketini indirir ve verilen klasöre açar.</summary>
    public async Task<string> BeratIndir(string paketId, string klasor, CancellationToken iptal = default)
    {
        // Same gate as Gonder, so downloads also fail while direct sending is off.
        Kontrol();
        var yanit = await Cagir("receiveDocumentFile", "urn:ReceiveDocumentFile",
            istek => Ekle(istek, "PaketID").InnerText = paketId, iptal);
        var ret = yanit.Xml.SelectSingleNode("//*[local-name()='return']")
                  ?? throw new EDefterHatasi("GİB berat yanıtı boş.");
        // When the reply names no file, it falls back to "GIB-" plus the id plus ".zip".
        var ad = ret.SelectSingleNode("*[local-name()='fileName']")?.InnerText ?? "GIB-" + paketId + ".zip";
        // Veri MTOM eki (cid:...) ya da doğrudan içeri gömülü olabilir
        if (ret.SelectSingleNode("*[local-name()='binaryData']") is not XmlElement dataEl)
            throw new EDefterHatasi("GİB berat yanıtında dosya yok.");
        byte[] bayt;
        // An xop Include child means the bytes arrived as a multipart attachment that Cagir has
        // already collected in Ekler.
        if (dataEl.SelectSingleNode("*[local-name()='Include']") is XmlElement inc)
        {
            // For example, "cid:abc%40host" becomes "abc@host", which must match the part id that
            // Mime.Parcala reported.
            var href = Uri.UnescapeDataString(inc.GetAttribute("href").Replace("cid:", ""));
            if (!yanit.Ekler.TryGetValue(href, out bayt))
                throw new EDefterHatasi("MTOM eki bulunamadı: " + href);
        }
        else bayt = Convert.FromBase64String(dataEl.InnerText);

        // Keeps only the last path segment, so a name sent with directories is still written
        // directly inside klasor.
        ad = Path.GetFileName(ad);
        // For example, "berat" becomes "berat.zip", while "B.ZIP" is left unchanged.
        if (!ad.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ad += ".zip";
        var yol = Path.Combine(klasor, ad);
        File.WriteAllBytes(yol, bayt);
        // Extraction overwrites existing files; if it fails, only a warning is logged, and the
        // saved zip path is still returned.
        try { ZipFile.ExtractToDirectory(yol, klasor, overwriteFiles: true); }
        catch (Exception ex) { Log.Uyari(ad + " açılamadı: " + ex.Message); }
        Log.Basari("GİB beratı indirildi: " + ad);
        return yol;
    }

    /// <summary>
    /// Reads the settings on every call, so a change to GibGonderimEtkin takes effect without
    /// restarting.
    /// </summary>
    private static void Kontrol()
    {
        if (!Ayarlar.Yukle().GibGonderimEtkin)
            throw new EDefterHatasi(
                "GİB'e doğrudan gönderim kapalı. Ayarlar'dan açabilir ya da paketleri GİB " +
                "portalından yükleyebilirsiniz.");
    }

    private static XmlElement Ekle(XmlNode ust, string ad)
    {
        // Works for both a document and an element parent; the new element has no namespace, so
        // the request's child names stay unqualified.
        var e = (ust.OwnerDocument ?? (XmlDocument)ust).CreateElement(ad);
        ust.AppendChild(e);
        return e;
    }

    /// <summary>
    /// Holds the parsed SOAP part and the MTOM attachments keyed by content id; the dictionary is
    /// empty for single-part replies.
    /// </summary>
    private record Cevap(XmlDocument Xml, Dictionary<string, byte[]> Ekler);

    /// <summary>
    /// Shared by all instances; the ten-minute timeout leaves room for large zip uploads that
    /// travel as base64 text.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Posts the signed envelope and returns the parsed reply, or throws EDefterHatasi for non-XML
    /// content, SOAP faults and unsuccessful status codes.
    /// </summary>
    private async Task<Cevap> Cagir(string islem, string soapAction,
        Action<XmlElement> govdeDoldur, CancellationToken iptal)
    {
        var govde = Zarf(islem, govdeDoldur).OuterXml;
        Log.Detay($"GİB {islem} isteği gönderiliyor ({govde.Length / 1024} KB)");
        // UTF-8 without a BOM, so the first byte on the wire is the XML markup.
        using var icerik = new StringContent(govde, new System.Text.UTF8Encoding(false));
        // SOAP 1.2 carries the action as a content type parameter instead of a SOAPAction header.
        icerik.Headers.ContentType = MediaTypeHeaderValue.Parse(
            "application/soap+xml; charset=utf-8; action=\"" + soapAction + "\"");
        using var yanitMesaji = await Http.PostAsync(Profil.Aktif.Gib.Url, icerik, iptal);
        var ham = await yanitMesaji.Content.ReadAsByteArrayAsync(iptal);

        // GİB cevabı multipart/related + XOP (MTOM) olabilir
        var ct = yanitMesaji.Content.Headers.ContentType;
        var ekler = new Dictionary<string, byte[]>();
        var govdeBayt = ham;
        // Only multipart replies are split; any other reply is parsed whole as XML.
        if (ct != null && (ct.MediaType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            // A missing boundary parameter is an error because the parts cannot be separated
            // without it; surrounding quotes are stripped.
            var sinir = ct.Parameters.FirstOrDefault(p =>
                p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"')
                ?? throw new EDefterHatasi("GİB MTOM yanıtında sınır yok.");
            var parcalar = Mime.Parcala(ham, sinir);
            // The first part is treated as the SOAP envelope and the remaining parts as
            // attachments.
            govdeBayt = parcalar.First().Govde;
            // Parts without an id are dropped, and a repeated id keeps the last part's bytes.
            foreach (var e in parcalar.Skip(1))
                if (e.Kimlik != null) ekler[e.Kimlik] = e.Govde;
        }

        // No resolver and prohibited DTDs mean that a reply containing a DTD raises XmlException
        // and is reported as a non-XML reply.
        var xml = new XmlDocument { XmlResolver = null };
        try
        {
            using var okuyucu = XmlReader.Create(new StringReader(Coz(govdeBayt, ct?.CharSet)),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            xml.Load(okuyucu);
        }
        catch (XmlException)
        {
            // Only the first 2000 bytes, decoded as UTF-8, go into the message built by
            // XmlOlmayanYanit.
            throw new EDefterHatasi(XmlOlmayanYanit((int)yanitMesaji.StatusCode,
                System.Text.Encoding.UTF8.GetString(govdeBayt.Take(2000).ToArray())));
        }
        // Faults are checked before the HTTP status, so a 500 reply that carries a SOAP Fault
        // shows the service's own message.
        var fault = xml.SelectSingleNode("//*[local-name()='Fault']");
        if (fault != null)
        {
            // Prefers a message element, then SOAP 1.2 Reason/Text, and finally the whole fault
            // text.
            var msg = fault.SelectSingleNode(".//*[local-name()='message']")?.InnerText
                      ?? fault.SelectSingleNode(".//*[local-name()='Text']")?.InnerText ?? fault.InnerText;
            var kod = fault.SelectSingleNode(".//*[local-name()='code']")?.InnerText;
            // Repairs fault text whose Turkish letters were lost; for example, "ge erli" becomes
            // "geçerli".
            msg = msg?.Replace("ge erli deiil", "geçerli değil").Replace("ge erli", "geçerli")
                .Replace("deiil", "değil");
            throw new EDefterHatasi("GİB hatası" + (kod != null ? " [" + kod + "]" : "") + ": " + msg);
        }
        if (!yanitMesaji.IsSuccessStatusCode)
            throw new EDefterHatasi($"GİB HTTP {(int)yanitMesaji.StatusCode} döndü.");
        return new Cevap(xml, ekler);
    }

    /// <summary>
    /// Turns reply bytes into a string by trying the XML declaration's encoding, then the header
    /// charset, then strict UTF-8, and finally Windows-1254.
    /// </summary>
    private static string Coz(byte[] b, string? charset)
    {
        // Registers the code page provider, without which encodings such as 1254 are not available
        // by name or number.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Only the first 200 bytes, read as ASCII, are searched for the encoding declaration.
        var prolog = System.Text.RegularExpressions.Regex.Match(
            System.Text.Encoding.ASCII.GetString(b, 0, Math.Min(200, b.Length)),
            "encoding=[\"']([A-Za-z0-9_-]+)");
        // The declared encoding is tried before the header charset, and null or empty candidates
        // are skipped.
        foreach (var ad in new[] { prolog.Success ? prolog.Groups[1].Value : null, charset?.Trim('"') })
        {
            if (string.IsNullOrEmpty(ad)) continue;
            try
            {
                // The exception fallbacks make a wrong encoding throw instead of producing
                // replacement characters; DecoderFallbackException derives from ArgumentException,
                // so the catch below covers both unknown names and bad bytes.
                return System.Text.Encoding.GetEncoding(ad,
                    System.Text.EncoderFallback.ExceptionFallback,
                    System.Text.DecoderFallback.ExceptionFallback).GetString(b).TrimStart('\uFEFF');
            }
            catch (ArgumentException) { }
        }
        // Strict UTF-8 fails on invalid bytes, and only then does Windows-1254 decode them, which
        // gives a string for any input.
        try { return new System.Text.UTF8Encoding(false, true).GetString(b).TrimStart('\uFEFF'); }
        catch (System.Text.DecoderFallbackException)
        {
            // Geçerli UTF-8 değil; Windows-1254 (Türkçe) ile çöz
            return System.Text.Encoding.GetEncoding(1254).GetString(b);
        }
    }

    /// <summary>
    /// Builds a short user-facing message from a non-XML reply's status code and the start of its
    /// body.
    /// </summary>
    internal static string XmlOlmayanYanit(int kod, string govde)
    {
        // Gateway and unavailability codes return a fixed message and ignore the body.
        if (kod is 502 or 503 or 504)
            return $"GİB servisi şu an yanıt vermiyor (HTTP {kod}, geçici sunucu hatası)";
        // Removes script and style blocks together with their content, then all remaining tags.
        var metin = System.Text.RegularExpressions.Regex.Replace(govde,
            "<(script|style)[^>]*>.*?</\\1>|<[^>]+>", " ",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
            System.Text.RegularExpressions.RegexOptions.Singleline);
        metin = System.Text.RegularExpressions.Regex.Replace(
            System.Net.WebUtility.HtmlDecode(metin), @"\s+", " ").Trim();
        // Caps the text at 160 characters plus an ellipsis; for example, "<title>Error</title><b>A
        // &amp; B</b>" becomes "Error A & B".
        if (metin.Length > 160) metin = metin[..160] + "…";
        // Codes of 500 and above are reported as server errors, anything else as an unexpected
        // reply; empty text drops the colon part.
        return kod >= 500
            ? $"GİB sunucu hatası (HTTP {kod}){(metin.Length > 0 ? ": " + metin : "")}"
            : $"GİB beklenmeyen yanıt verdi (HTTP {kod}){(metin.Length > 0 ? ": " + metin : "")}";
    }

    private const string Soap = "http://www.w3.org/2003/05/soap-envelope";
    private const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string Ds = "http://www.w3.org/2000/09/xmldsig#";
    private const string Tns = "http://webservice.edefter.gib.gov.tr/";
    private const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
    private const string Base64 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

    /// <summary>WS-Security: X509 jetonu + imzalanmış zaman damgası + SignedInfo.</summary>
    internal XmlDocument Zarf(string islem, Action<XmlElement> govdeDoldur)
    {
        // The same certificate is embedded as the token and used in BagimsizDogrula.
        var cert = imzaci.Sertifika;
        // Whitespace is preserved so that the bytes digested here match the serialized OuterXml
        // that is sent.
        var doc = new XmlDocument { PreserveWhitespace = true };

        // For example, Kimlik("id") gives "ID-" followed by 32 uppercase hex digits, which is
        // unique for each element.
        string Kimlik(string onEk) => (onEk + "-" + Guid.NewGuid().ToString("N")).ToUpperInvariant();

        XmlElement Algo(XmlElement ust, string ad, string uri)
        {
            var e = (XmlElement)ust.AppendChild(doc.CreateElement("ds", ad, Ds))!;
            e.SetAttribute("Algorithm", uri);
            return e;
        }

        var env = doc.CreateElement("soap", "Envelope", Soap);
        env.SetAttribute("xmlns:soap", Soap);
        doc.AppendChild(env);
        var header = (XmlElement)env.AppendChild(doc.CreateElement("soap", "Header", Soap))!;
        var body = (XmlElement)env.AppendChild(doc.CreateElement("soap", "Body", Soap))!;
        // The body's wsu:Id is what the first Reference points to through "#" plus the id.
        var bodyId = Kimlik("id");
        body.SetAttribute("xmlns:wsu", Wsu);
        Nitelik(body, "wsu", "Id", Wsu, bodyId);

        var istek = doc.CreateElement("tns", islem, Tns);
        istek.SetAttribute("xmlns:tns", Tns);
        body.AppendChild(istek);
        // The caller fills the request before any digest is taken; changing the body afterwards
        // would invalidate the signature.
        govdeDoldur(istek);

        var sec = doc.CreateElement("wsse", "Security", Wsse);
        sec.SetAttribute("xmlns:wsse", Wsse);
        sec.SetAttribute("xmlns:wsu", Wsu);
        // mustUnderstand is set as a namespaced soap attribute, so the receiver must process the
        // Security header.
        Nitelik(sec, "soap", "mustUnderstand", Soap, "true");
        header.AppendChild(sec);

        var tokId = Kimlik("X509");
        var tok = doc.CreateElement("wsse", "BinarySecurityToken", Wsse);
        tok.SetAttribute("EncodingType", Base64);
        tok.SetAttribute("ValueType", X509v3);
        Nitelik(tok, "wsu", "Id", Wsu, tokId);
        // The token is the certificate's DER bytes in base64, matching the EncodingType and
        // ValueType set above.
        tok.InnerText = Convert.ToBase64String(cert.RawData);
        sec.AppendChild(tok);

        var tsId = Kimlik("TS");
        var ts = doc.CreateElement("wsu", "Timestamp", Wsu);
        Nitelik(ts, "wsu", "Id", Wsu, tsId);
        // Created is the current UTC time in milliseconds, and Expires adds 600 minutes, which is
        // ten hours.
        var an = DateTime.UtcNow;
        ts.AppendChild(doc.CreateElement("wsu", "Created", Wsu)).InnerText =
            an.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        ts.AppendChild(doc.CreateElement("wsu", "Expires", Wsu)).InnerText =
            an.AddMinutes(600).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        sec.AppendChild(ts);

        // EcMi selects ECDSA-SHA256 or RSA-SHA256 for SignatureMethod, and it also decides whether
        // BagimsizDogrula runs.
        var ec = imzaci.EcMi;
        var sig = doc.CreateElement("ds", "Signature", Ds);
        sig.SetAttribute("xmlns:ds", Ds);
        sig.SetAttribute("Id", Kimlik("SIG"));
        sec.AppendChild(sig);

        var si = (XmlElement)sig.AppendChild(doc.CreateElement("ds", "SignedInfo", Ds))!;
        // SignedInfo uses exclusive canonicalization with the soap prefix in its inclusive list,
        // and this must match OzelC14n(si, "soap") below.
        var exc = (XmlElement)Algo(si, "CanonicalizationMethod",
            C14n.Ozel).AppendChild(doc.CreateElement("ec",
                "InclusiveNamespaces", C14n.Ozel))!;
        exc.SetAttribute("xmlns:ec", C14n.Ozel);
        exc.SetAttribute("PrefixList", "soap");
        Algo(si, "SignatureMethod", ec
            ? "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256"
            : "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

        // The body is digested with no inclusive prefixes and the timestamp with "wsse soap", and
        // both are already complete at this point.
        var referanslar = new[] { (Hedef: body, Kimlik: bodyId, Onekler: ""),
                                  (Hedef: ts, Kimlik: tsId, Onekler: "wsse soap") };
        foreach (var (hedef, kimlik, onekler) in referanslar)
        {
            var r = (XmlElement)si.AppendChild(doc.CreateElement("ds", "Reference", Ds))!;
            r.SetAttribute("URI", "#" + kimlik);
            var tr = Algo((XmlElement)r.AppendChild(doc.CreateElement("ds", "Transforms", Ds))!,
                "Transform", C14n.Ozel);
            if (onekler.Length > 0)
            {
                var inc = (XmlElement)tr.AppendChild(doc.CreateElement("ec", "InclusiveNamespaces",
                    C14n.Ozel))!;
                inc.SetAttribute("xmlns:ec", C14n.Ozel);
                inc.SetAttribute("PrefixList", onekler);
            }
            Algo(r, "DigestMethod", "http://www.w3.org/2001/04/xmlenc#sha256");
            // Each digest is the base64 SHA-256 of the element canonicalized by itself with its
            // inherited namespaces.
            r.AppendChild(doc.CreateElement("ds", "DigestValue", Ds)).InnerText =
                Convert.ToBase64String(
                    SHA256.HashData(OzelC14n(hedef, onekler)));
        }

        // SignatureValue is created empty before KeyInfo to keep the XML-DSig element order, and
        // it is filled only after SignedInfo is final.
        var sigVal = (XmlElement)sig.AppendChild(doc.CreateElement("ds", "SignatureValue", Ds))!;

        // KeyInfo: wsse:SecurityTokenReference -> jeton
        var ki = (XmlElement)sig.AppendChild(doc.CreateElement("ds", "KeyInfo", Ds))!;
        ki.SetAttribute("Id", Kimlik("KI"));
        var str = (XmlElement)ki.AppendChild(doc.CreateElement("wsse", "SecurityTokenReference", Wsse))!;
        Nitelik(str, "wsu", "Id", Wsu, Kimlik("STR"));
        var r2 = (XmlElement)str.AppendChild(doc.CreateElement("wsse", "Reference", Wsse))!;
        r2.SetAttribute("URI", "#" + tokId);
        r2.SetAttribute("ValueType", X509v3);

        // SignedInfo is complete only after both references are added, so it must be canonicalized
        // and hashed last.
        var ozet = SHA256.HashData(OzelC14n(si, "soap"));
        var imza = imzaci.OzetImzala(ozet, HashAlgorithmName.SHA256);
        // The certificate, the digest and the returned signature go to SertifikaYardimci before
        // the value is written into the envelope.
        SertifikaYardimci.ImzayiKontrolEt(cert, ozet, imza, HashAlgorithmName.SHA256);
        sigVal.InnerText = Convert.ToBase64String(imza);
        // Full reference and signature verification with SignedXml runs only for RSA keys.
        if (!ec)
            BagimsizDogrula(doc, cert);
        return doc;
    }

    private static void Nitelik(XmlElement el, string onEk, string ad, string ns, string deger)
    {
        // Creates a real namespaced attribute with the given prefix, rather than a plain attribute
        // whose name merely contains a colon.
        var a = el.OwnerDocument.CreateAttribute(onEk, ad, ns);
        a.Value = deger;
        el.Attributes.Append(a);
    }

    /// <summary>
    /// Exclusive c14n: elemanı ayrı bir belgeye alır, kapsamdaki ad alanı bildirimlerini köke ekler
    /// ve verilen önek listesiyle kanonikleştirir.
    /// </summary>
    private static byte[] OzelC14n(XmlElement el, string onEkler)
    {
        // The copy is taken into its own document so that canonicalization sees the element as a
        // root.
        var alt = new XmlDocument { PreserveWhitespace = true };
        var dugum = (XmlElement)alt.ImportNode(el, true)!;
        alt.AppendChild(dugum);
        // Üst elemanlardan miras alınan ad alanı bildirimlerini kök elemana taşı
        foreach (var (ad, deger) in TaltaVik.Imza.C14n.KapsamdakiNamespaceler(el))
        {
            // An empty prefix means the default namespace declaration; declarations already on the
            // element are left as they are.
            var nitelik = ad.Length == 0 ? "xmlns" : "xmlns:" + ad;
            if (!dugum.HasAttribute(nitelik)) dugum.SetAttribute(nitelik, deger);
        }
        // Comments are excluded, and an empty prefix list is passed as null, meaning no inclusive
        // prefixes.
        var tr = new XmlDsigExcC14NTransform(false, string.IsNullOrEmpty(onEkler) ? null : onEkler);
        tr.LoadInput(alt);
        using var c = (Stream)tr.GetOutput(typeof(Stream));
        using var m = new MemoryStream();
        c.CopyTo(m);
        return m.ToArray();
    }

    /// <summary>wsu:Id özniteliğini de tanıyan SignedXml.</summary>
    private sealed class WsuSignedXml : SignedXml
    {
        public WsuSignedXml(XmlDocument d) : base(d) { }

        /// <summary>
        /// Matches any attribute whose local name is Id, including wsu:Id, and falls back to the
        /// base lookup when none is found.
        /// </summary>
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
            document?.SelectSingleNode("//*[@*[local-name()='Id' and .='" + idValue + "']]") as XmlElement
            ?? base.GetIdElement(document, idValue);
    }

    private static void BagimsizDogrula(XmlDocument doc, X509Certificate2 cert)
    {
        // İmza ayrı bir belgede doğrulanmalı: imzalı düğümler ad alanlarını üst elemanlardan miras alır
        var goruntu = new XmlDocument { PreserveWhitespace = true };
        // Verifies a copy parsed again from the sent text, so the check sees the same serialized
        // form as the receiver.
        goruntu.LoadXml(doc.OuterXml);
        var sgn = new WsuSignedXml(goruntu);
        // Uses the first Signature element in the DSig namespace, which Zarf placed inside the
        // Security header.
        sgn.LoadXml((XmlElement)goruntu.GetElementsByTagName("Signature", Ds)[0]!);
        using var anahtar = cert.GetRSAPublicKey();
        // A certificate without an RSA public key is reported as a verification failure just like
        // a bad signature.
        if (anahtar == null || !sgn.CheckSignature(anahtar))
        {
            var yerler = new List<string>();
            foreach (XmlElement r in goruntu.GetElementsByTagName("Reference", Ds))
            {
                // Drops the leading "#" so that the id can be resolved through WsuSignedXml.
                var uri = r.GetAttribute("URI").Substring(1);
                var dugum = sgn.GetIdElement(goruntu, uri)!;
                var exc = r.GetElementsByTagName("InclusiveNamespaces",
                    C14n.Ozel)[0] as XmlElement;
                var onekler = exc?.GetAttribute("PrefixList") ?? "";
                var hesap = Convert.ToBase64String(SHA256.HashData(OzelC14n(dugum, onekler)));
                var beklenen = r.GetElementsByTagName("DigestValue", Ds)[0]!.InnerText;
                // Each reference is reported by id with whether its recomputed digest matches,
                // which shows whether the body, the timestamp or only the signature value failed.
                yerler.Add(uri + ": " + (hesap == beklenen ? "özet uyuyor" : "ÖZET UYMUYOR"));
            }
            throw new EDefterHatasi("GİB iletisinin WS-Security imzası doğrulanamadı (iç hata): " +
                string.Join(", ", yerler));
        }
    }
}
