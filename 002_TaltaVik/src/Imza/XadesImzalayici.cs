/*
 * Signs an XML document's text by building a ds:Signature with XmlDocument, hashing and signing
 * its parts, then splicing the signature's serialized form into the untouched original text just
 * before the root's closing tag. Imzala follows a fixed order: it digests the whole document
 * first, builds SignedInfo, KeyInfo and the XAdES properties, and then fills the signed-properties
 * digest. Only after that does it sign the canonical SignedInfo and, if asked, timestamp the
 * SignatureValue. ZamanDamgasi fetches the RFC 3161 token over HTTP with a bounded retry. The
 * spliced result is re-verified by ImzaDogrulayici before it is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using TaltaVik.Core;

namespace TaltaVik.Imza;

/// <summary>
/// eDefter'in gerektirdiği XAdES-BES / enveloped imza kalıbını kur:
/// Signature + SignedInfo/Reference (URI=""), enveloped-signature transform'u,
/// C14N 1.0 property digest'leri, X509Data + RSAKeyValue/ECKeyValue KeyInfo,
/// ds:Object içinde SignedProperties (SigningTime, SigningCertificate).
/// İmza kök elemana eklenir (enveloped), çıktı kök kapanışından hemen önüne gömülü.
/// </summary>
public class XadesImzalayici
{
    /// <summary>
    /// Signer that provides the certificate, the key type and the digest-signing operation; Imzala
    /// reads Sertifika and EcMi and calls OzetImzala exactly once.
    /// </summary>
    private readonly IImzaci _imzaci;
    /// <summary>
    /// When null, Imzala adds no UnsignedProperties and asks the verifier not to expect a
    /// timestamp.
    /// </summary>
    private readonly ZamanDamgasi? _zamanDamgasi;

    public const string DsNs = "http://www.w3.org/2000/09/xmldsig#";
    public const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";

    public XadesImzalayici(IImzaci imzaci, ZamanDamgasi? zamanDamgasi)
    {
        _imzaci = imzaci;
        _zamanDamgasi = zamanDamgasi;
    }

    /// <summary>XML belgesini boşlukları koruyarak yükle.</summary>
    public static XmlDocument Yukle(string metin)
    {
        // Whitespace is kept so the canonical digest matches the text that is later spliced. DTD
        // processing is prohibited and resolvers are null, so no external content is fetched while
        // loading.
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        using var okuyucu = XmlReader.Create(new StringReader(metin),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        doc.Load(okuyucu);
        return doc;
    }

    /// <summary>
    /// Returns the signed text, or throws EDefterHatasi if the input already has a top-level
    /// signature, lacks a findable root closing tag, or the produced signature fails verification.
    /// </summary>
    public async Task<string> Imzala(string ozgunMetin, CancellationToken iptal = default)
    {
        var doc = Yukle(ozgunMetin);
        var kokEleman = doc.DocumentElement!;

        // Only a ds:Signature that is a direct child of the root counts as already signed;
        // signatures nested deeper alone do not stop signing.
        if (kokEleman.GetElementsByTagName("Signature", DsNs).Count > 0 &&
            kokEleman.ChildNodes.OfType<XmlElement>().Any(e => e.LocalName == "Signature" && e.NamespaceURI == DsNs))
            throw new EDefterHatasi("Dosya zaten imzalı.");

        var sertifika = _imzaci.Sertifika;
        bool ecMi = _imzaci.EcMi;

        // ecBit is EcParcaUzunlugu's result times eight, so a result of 32 gives 256 (SHA-256) and
        // 48 gives 384 (SHA-384); RSA keys always use SHA-256.
        int ecBit = ecMi ? SertifikaYardimci.EcParcaUzunlugu(sertifika) * 8 : 0;
        string sigAlg;
        HashAlgorithmName hashAd;
        if (!ecMi)
        {
            hashAd = HashAlgorithmName.SHA256;
            sigAlg = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        }
        else if (ecBit < 384)
        {
            hashAd = HashAlgorithmName.SHA256;
            sigAlg = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
        }
        else
        {
            hashAd = HashAlgorithmName.SHA384;
            sigAlg = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha384";
        }

        // Computed before the signature exists, so it covers the document exactly as the
        // enveloped-signature transform sees it once the signature is removed again.
        var ozgunSha = C14n.Sha256(C14n.Belge(doc));

        // Each id is the prefix plus a fresh GUID, so the two Reference ids stay distinct even
        // though they share a prefix.
        string imzaId = YeniId("Signature-Id"), sigValId = YeniId("Signature-Value-Id");
        string ref0Id = YeniId("Reference-Id"), ref1Id = YeniId("Reference-Id");
        string spId = YeniId("Signed-Properties-Id"), objId = YeniId("Object-Id");
        string zdId = YeniId("SignatureTimeStamp-Id");

        var imza = El("Signature");
        imza.SetAttribute("xmlns:ds", DsNs);
        imza.SetAttribute("Id", imzaId);
        imza.AppendChild(Nl());

        // Cocuk appends a newline text node after each child unless told otherwise, which produces
        // the line-broken layout of the serialized signature.
        var si = Cocuk(imza, El("SignedInfo"));
        si.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
        Cocuk(si, AlgMethod("CanonicalizationMethod", C14n.Kapsayici));
        Cocuk(si, AlgMethod("SignatureMethod", sigAlg));

        var ref0 = Cocuk(si, El("Reference"));
        ref0.SetAttribute("Id", ref0Id);
        ref0.SetAttribute("Type", "http://uri.etsi.org/01903#SignedProperties");
        ref0.SetAttribute("URI", "#" + spId);
        ref0.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
        Cocuk(ref0, AlgMethod("DigestMethod", "http://www.w3.org/2001/04/xmlenc#sha256"));
        // Left empty here; it is filled only after the signature is attached to the root, because
        // the SignedProperties digest must be computed in its final tree position.
        var dv0 = Cocuk(ref0, El("DigestValue"));

        var ref1 = Cocuk(si, El("Reference"));
        ref1.SetAttribute("Id", ref1Id);
        ref1.SetAttribute("URI", "");
        ref1.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
        var trans = Cocuk(ref1, El("Transforms"));
        trans.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
        Cocuk(trans, AlgMethod("Transform", "http://www.w3.org/2000/09/xmldsig#enveloped-signature"));
        Cocuk(ref1, AlgMethod("DigestMethod", "http://www.w3.org/2001/04/xmlenc#sha256"));
        Cocuk(ref1, El("DigestValue")).InnerText = Convert.ToBase64String(ozgunSha);

        var sv = Cocuk(imza, El("SignatureValue"));
        sv.SetAttribute("Id", sigValId);

        var ki = Cocuk(imza, El("KeyInfo"));
        ki.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
        var x509d = Cocuk(ki, El("X509Data"));
        x509d.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
        // The certificate DER is wrapped into 76-character base64 lines, framed by leading and
        // trailing newlines.
        Cocuk(x509d, El("X509Certificate")).InnerText = "\n" + Base64Satirli(sertifika.RawData) + "\n";
        Cocuk(x509d, El("X509SubjectName"), false).InnerText = OkunurAd(sertifika.SubjectName);

        // A certificate carries one public key type, so at most one of the RSA and EC blocks adds
        // a KeyValue element.
        using (var rsa = sertifika.GetRSAPublicKey())
        {
            if (rsa != null)
            {
                var p = rsa.ExportParameters(false);
                var kv = Cocuk(ki, El("KeyValue"));
                kv.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
                var rkv = Cocuk(kv, El("RSAKeyValue"));
                rkv.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
                Cocuk(rkv, El("Modulus")).InnerText = Base64Satirli(p.Modulus!);
                Cocuk(rkv, El("Exponent")).InnerText = Convert.ToBase64String(p.Exponent!);
            }
        }
        using (var ec = sertifika.GetECDsaPublicKey())
        {
            if (ec != null)
            {
                var p = ec.ExportParameters(false);
                var kv = Cocuk(ki, El("KeyValue"));
                kv.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
                var eckv = imza.OwnerDocument.CreateElement("dsig11", "ECKeyValue", XmlDsig11Ns);
                eckv.SetAttribute("xmlns:dsig11", XmlDsig11Ns);
                Cocuk(kv, eckv);
                eckv.AppendChild(imza.OwnerDocument.CreateTextNode("\n"));
                if (p.Curve.Oid?.Value is { } oid)
                {
                    var curve = imza.OwnerDocument.CreateElement("dsig11", "NamedCurve", XmlDsig11Ns);
                    curve.SetAttribute("URI", "urn:oid:" + oid);
                    Cocuk(eckv, curve);
                }

                var anahtar = imza.OwnerDocument.CreateElement("dsig11", "PublicKey", XmlDsig11Ns);
                // Uncompressed point form 0x04 followed by X and Y; for a 32-byte coordinate curve
                // this is 1 + 32 + 32 = 65 bytes.
                byte[] nokta = new byte[1 + p.Q.X!.Length + p.Q.Y!.Length];
                int ni = 0;
                nokta[ni++] = 0x04;
                p.Q.X.CopyTo(nokta, ni); ni += p.Q.X.Length;
                p.Q.Y.CopyTo(nokta, ni);
                anahtar.InnerText = Base64Satirli(nokta);
                Cocuk(eckv, anahtar);
            }
        }

        var nesne = Cocuk(imza, El("Object"), false);
        nesne.SetAttribute("Id", objId);
        var qp = Xades("QualifyingProperties");
        qp.SetAttribute("xmlns:xades", XadesNs);
        qp.SetAttribute("Target", "#" + imzaId);
        nesne.AppendChild(qp);
        var sp = Xades("SignedProperties");
        sp.SetAttribute("Id", spId);
        qp.AppendChild(sp);
        var ssp = Xades("SignedSignatureProperties");
        sp.AppendChild(ssp);
        // Local time with its UTC offset and millisecond precision.
        ssp.AppendChild(Xades("SigningTime"))!.InnerText =
            DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz");
        var cert = ssp.AppendChild(Xades("SigningCertificate"))!.AppendChild(Xades("Cert"))!;
        var cd = cert.AppendChild(Xades("CertDigest"))!;
        cd.AppendChild(AlgMethod("DigestMethod", "http://www.w3.org/2001/04/xmlenc#sha256"));
        // The digest covers the certificate's full DER bytes.
        cd.AppendChild(El("DigestValue"))!.InnerText =
            Convert.ToBase64String(SHA256.HashData(sertifika.RawData));
        var iss = cert.AppendChild(Xades("IssuerSerial"))!;
        iss.AppendChild(El("X509IssuerName"))!.InnerText = Rfc2253(sertifika.IssuerName);
        // GetSerialNumber yields little-endian bytes, matching the BigInteger constructor's
        // default order. The appended zero byte stops a high top bit from producing a negative decimal value.
        iss.AppendChild(El("X509SerialNumber"))!.InnerText =
            new System.Numerics.BigInteger([.. sertifika.GetSerialNumber(), 0]).ToString();

        // Ties the text/xml MIME type to the whole-document Reference through ref1Id.
        var nesneBicimi = sp.AppendChild(Xades("SignedDataObjectProperties"))!.AppendChild(Xades("DataObjectFormat"))!;
        ((XmlElement)nesneBicimi).SetAttribute("ObjectReference", "#" + ref1Id);
        nesneBicimi.AppendChild(Xades("MimeType"))!.InnerText = "text/xml";

        // İmza kök öğenin çocuğu [enveloped-signature], çıktı kök kapanışından hemen önüne gömülü
        kokEleman.AppendChild(imza);

        // Property digest'leri ve imza, imza kök eleman içinde iken hesaplanacak
        // (enveloped-signature transform'u için zorunlu).
        dv0.InnerText = Convert.ToBase64String(C14n.Sha256(C14n.Eleman(sp, false)));

        // SignedInfo is canonicalized only after both DigestValues are set, and it is hashed with
        // the algorithm chosen for the key so it matches SignatureMethod.
        var siOzet = Ozetle(hashAd, C14n.Eleman(si, false));
        var imzaYanit = _imzaci.OzetImzala(siOzet, hashAd);
        sv.InnerText = Convert.ToBase64String(imzaYanit);

        // Signature Time-stamp (RFC 3161): SignatureValue elemanının C14N çıktısı üzerine
        if (_zamanDamgasi != null)
        {
            // The timestamp covers the canonical SignatureValue, so it must run after sv is
            // filled. UnsignedProperties sit outside SignedProperties, and the enveloped transform
            // drops the whole signature from the document digest, so adding them leaves the
            // signature valid.
            var damga = await _zamanDamgasi.Al(C14n.Eleman(sv, false), iptal);
            var usp = Xades("UnsignedSignatureProperties");
            qp.AppendChild(Xades("UnsignedProperties"))!.AppendChild(usp);
            var utst = Xades("SignatureTimeStamp");
            utst.SetAttribute("Id", zdId);
            usp.AppendChild(utst)!.AppendChild(Xades("EncapsulatedTimeStamp"))!.InnerText =
                Convert.ToBase64String(damga);
        }

        // Kök kapanışından hemen önüne göm
        var kapanis = "</" + kokEleman.Name + ">";
        // Splicing into the original string instead of re-serializing keeps every original byte.
        // LastIndexOf finds the root's own closing tag; Name includes any prefix.
        int kapanisIdx = ozgunMetin.LastIndexOf(kapanis, StringComparison.Ordinal);
        if (kapanisIdx < 0) throw new EDefterHatasi($"Kök kapanış etiketi bulunamadı: {kapanis}");
        // Removes the space XmlDocument writes before a self-closing tag after an attribute, so
        // the output reads as a/>.
        string imzaliMetin = ozgunMetin[..kapanisIdx] + imza.OuterXml.Replace("\" />", "\"/>")
            + ozgunMetin[kapanisIdx..];

        // Satır sonları LF'ye çevrilir
        imzaliMetin = imzaliMetin.Replace("\r\n", "\n").Replace("\r", "\n");

        // Oluşturulan imzayı doğrula
        var sonuc = ImzaDogrulayici.Dogrula(imzaliMetin, _zamanDamgasi != null);
        // Verification runs on the final LF-normalized text, so any mismatch between the in-memory
        // digests and the spliced bytes surfaces here rather than in the returned file.
        if (!sonuc.Gecerli) throw new EDefterHatasi("Oluşturulan imza doğrulanamadı: " + string.Join("; ", sonuc.Hatalar));

        return imzaliMetin;

        // Every ds element is created with the ds prefix in DsNs, so the namespace is declared
        // once on Signature.
        XmlElement El(string ad) =>
            doc.CreateElement("ds", ad, DsNs);

        XmlElement Xades(string ad) =>
            doc.CreateElement("xades", ad, XadesNs);

        XmlText Nl() =>
            doc.CreateTextNode("\n");

        // Appends the child and, unless satir is false, a newline after it, then returns the child
        // so calls can be chained.
        XmlElement Cocuk(XmlElement ust, XmlElement cocuk, bool satir = true)
        {
            ust.AppendChild(cocuk);
            if (satir) ust.AppendChild(Nl());
            return cocuk;
        }

        XmlElement AlgMethod(string ad, string uri)
        {
            var e = El(ad);
            e.SetAttribute("Algorithm", uri);
            return e;
        }
    }

    /// <summary>
    /// SHA-384 only for SHA384; every other name falls back to SHA-256.
    /// </summary>
    private static byte[] Ozetle(HashAlgorithmName ad, byte[] veri) =>
        ad == HashAlgorithmName.SHA384 ? SHA384.HashData(veri) : SHA256.HashData(veri);

    /// <summary>
    /// Splits base64 into 76-character lines; a 256-byte modulus gives 344 characters, laid out as
    /// four lines of 76 and one of 40.
    /// </summary>
    private static string Base64Satirli(byte[] b) =>
        string.Join("\n", Convert.ToBase64String(b).Chunk(76).Select(c => new string(c)));

    private const string XmlDsig11Ns = "http://www.w3.org/2009/xmldsig11#";

    /// <summary>
    /// OIDs written with a short attribute name in RFC 2253 output; any other OID is written in
    /// dotted form with a hex value.
    /// </summary>
    private static readonly Dictionary<string, string> Rfc2253Adlari = new()
    {
        ["2.5.4.3"] = "CN", ["2.5.4.6"] = "C", ["2.5.4.7"] = "L", ["2.5.4.8"] = "ST",
        ["2.5.4.10"] = "O", ["2.5.4.11"] = "OU", ["2.5.4.9"] = "STREET",
        ["0.9.2342.19200300.100.1.25"] = "DC", ["0.9.2342.19200300.100.1.1"] = "UID"
    };

    /// <summary>
    /// Starts from a copy of the RFC 2253 names and adds further labels used only for the readable
    /// subject name.
    /// </summary>
    private static readonly Dictionary<string, string> OkunurAdlar = new(Rfc2253Adlari)
    {
        ["2.5.4.5"] = "SERIALNUMBER", ["2.5.4.42"] = "G", ["2.5.4.43"] = "I",
        ["1.2.840.113549.1.9.1"] = "EMAILADDRESS"
    };

    /// <summary>
    /// Walks RDNs in reversed order, joined by commas without spaces. Known attributes get an
    /// escaped string value. Unknown ones become OID=# plus the lowercase hex of the value's DER,
    /// tag and length included.
    /// </summary>
    public static string Rfc2253(System.Security.Cryptography.X509Certificates.X500DistinguishedName dn)
    {
        var p = new List<string>();
        foreach (var r in dn.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            string oid = r.GetSingleElementType().Value!;
            if (Rfc2253Adlari.TryGetValue(oid, out var ad))
                p.Add(ad + "=" + Kacis(r.GetSingleElementValue() ?? ""));
            else
                p.Add(oid + "=#" + Convert.ToHexString(RdnDegerDer(r.RawData.ToArray())).ToLowerInvariant());
        }
        return string.Join(",", p);
    }

    /// <summary>
    /// Display form: unknown OIDs stay as dotted strings, values are not escaped and parts are
    /// joined by a comma and a space.
    /// </summary>
    public static string OkunurAd(System.Security.Cryptography.X509Certificates.X500DistinguishedName dn) =>
        string.Join(", ", dn.EnumerateRelativeDistinguishedNames(reversed: true)
            .Select(r => (OkunurAdlar.GetValueOrDefault(r.GetSingleElementType().Value!, r.GetSingleElementType().Value!))
                + "=" + r.GetSingleElementValue()));

    /// <summary>
    /// Backslash-escapes the RFC 2253 special characters anywhere, plus a leading space or #, and a
    /// trailing space; for example " a,b" becomes "\ a\,b".
    /// </summary>
    private static string Kacis(string v)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < v.Length; i++)
        {
            char c = v[i];
            if (",+\"\\<>;".Contains(c) || (i == 0 && (c == ' ' || c == '#')) || (i == v.Length - 1 && c == ' '))
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    // ATV değer kısmı (DER) bytes.
    private static byte[] RdnDegerDer(byte[] rdnDer)
    {
        // Reads the RDN SET, its first AttributeTypeAndValue SEQUENCE, and skips the OID;
        // ReadEncodedValue returns the value with its own tag and length.
        var rdn = new System.Formats.Asn1.AsnReader(rdnDer, System.Formats.Asn1.AsnEncodingRules.DER).ReadSetOf();
        var atv = rdn.ReadSequence();
        atv.ReadObjectIdentifier();
        return atv.ReadEncodedValue().ToArray();
    }

    /// <summary>
    /// Yields values like prefix-GUID, unique per call, for XML Id attributes.
    /// </summary>
    private static string YeniId(string onEk) => $"{onEk}-{Guid.NewGuid()}";
}

/// <summary>
/// Gets an RFC 3161 timestamp token for a byte string from one configured URL, optionally sending
/// token headers.
/// </summary>
public class ZamanDamgasi
{
    private readonly string _url;
    private readonly Func<string?>? _garbebexToken;
    /// <summary>
    /// Shared across instances; each attempt is cut off after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private ZamanDamgasi(string url, Func<string?>? garbebexToken)
    {
        _url = url;
        _garbebexToken = garbebexToken;
    }

    /// <summary>
    /// Takes the URL from the active profile and sends the delegate's token with every request.
    /// </summary>
    public static ZamanDamgasi GarbebexMerkezi(Func<string?> token) =>
        new(Core.Profil.Aktif.Garbebex.ZamanDamgasiProxyUrl, token);

    /// <summary>
    /// No token delegate, so requests carry only the standard timestamp content headers.
    /// </summary>
    public static ZamanDamgasi Ozel(string url) => new(url, null);

    /// <summary>
    /// The request is built once from the SHA-256 of veri and reused on every attempt.
    /// requestSignerCertificates asks the server to include its certificate in the reply.
    /// </summary>
    public async Task<byte[]> Al(byte[] veri, CancellationToken iptal = default)
    {
        byte[] ozet = SHA256.HashData(veri);
        var istek = Rfc3161TimestampRequest.CreateFromHash(
            ozet, HashAlgorithmName.SHA256, requestSignerCertificates: true);
        byte[] govde = istek.Encode();

        Exception? son = null;
        for (int deneme = 1; deneme <= 3; deneme++)
        {
            try
            {
                using var mesaj = new HttpRequestMessage(HttpMethod.Post, _url);
                mesaj.Content = new ByteArrayContent(govde);
                mesaj.Content.Headers.ContentType = new("application/timestamp-query");
                mesaj.Headers.Accept.Add(new("application/timestamp-reply"));
                // A null token throws EDefterHatasi, which no catch below handles, so it fails at
                // once without retrying.
                if (_garbebexToken != null)
                {
                    var tok = _garbebexToken() ?? throw new EDefterHatasi(
                        "Garbebex zaman damgası için önce Garbebex'ya giriş yapılmalı.");
                    // The token is sent as base64 of its UTF-8 bytes; X-TARGET gets a fresh GUID
                    // each attempt.
                    mesaj.Headers.Add("X-TOKEN", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(tok)));
                    mesaj.Headers.Add("X-TARGET", Guid.NewGuid().ToString());
                    mesaj.Headers.Add("X-TIMESTAMP-DIGEST", Convert.ToBase64String(ozet));
                }

                using var cevap = await Http.SendAsync(mesaj, iptal);
                byte[] yanit = await cevap.Content.ReadAsByteArrayAsync(iptal);
                // Error statuses and empty bodies throw EDefterHatasi, which is not caught here,
                // so only malformed replies and network failures are retried.
                if (!cevap.IsSuccessStatusCode)
                    throw new EDefterHatasi($"Zaman damgası sunucusu hata döndü: HTTP {(int)cevap.StatusCode} {System.Text.Encoding.UTF8.GetString(yanit.Take(200).ToArray())}");
                if (yanit.Length == 0)
                    throw new EDefterHatasi("Zaman damgası yanıtı boş.");

                // ProcessResponse checks that the reply answers this request and throws
                // CryptographicException if it does not, and that exception is retried.
                var belirtec = istek.ProcessResponse(yanit, out _);
                Log.Detay($"Zaman damgası alındı: {belirtec.TokenInfo.Timestamp.LocalDateTime:dd.MM.yyyy HH:mm:ss}");
                return belirtec.AsSignedCms().Encode();
            }
            catch (CryptographicException e) { son = new EDefterHatasi("Zaman damgası yanıtı geçersiz: " + e.Message, e); }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !iptal.IsCancellationRequested)
            { son = new EDefterHatasi("Zaman damgası sunucusuna ulaşılamadı (" + _url + "): " + e.Message, e); }

            // Back-off grows with the attempt: 1500 ms after the first failure, 3000 ms after the
            // second, none after the third.
            if (deneme < 3) await Task.Delay(1500 * deneme, iptal);
        }
        // Reached only after three caught failures, so son holds the last one.
        throw son!;
    }
}
