/*
 * Checks an XML signature embedded in a ledger document and returns whether it is valid, along
 * with its errors, info lines, signature value, certificate and timestamp time. If the document
 * cannot be parsed, or the last ds:Signature child of the root lacks SignedInfo, SignatureValue or
 * a certificate, the method returns at once. Otherwise each remaining check adds to a shared error
 * list and the checks continue. These checks are canonicalization, each Reference digest, the
 * SignatureValue over canonical SignedInfo, and the optional RFC 3161 timestamp. The result is
 * valid only when that list ends up empty.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace TaltaVik.Imza;

/// <summary>
/// Defterin gömülü imzasını denetler: belge ve özellik özetleri imzadakiyle aynı mı, SignedInfo
/// üzerindeki imza değeri sertifikanın anahtarıyla doğru mu çıkıyor, varsa zaman damgası bu imzaya
/// ait mi ve kendi sertifikasıyla imzalı mı. Biri bile yanlışsa sonuç geçersiz döner. İmzalayanın
/// adı yalnızca bilgi olarak raporlanır.
/// </summary>
public static class ImzaDogrulayici
{
    private const string Ds = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>
    /// When zamanDamgasiZorunlu is true, a missing timestamp counts as an error; otherwise it is
    /// only reported as info.
    /// </summary>
    public static DogrulamaSonucu Dogrula(string metin, bool zamanDamgasiZorunlu = false)
    {
        List<string> hata = [], bilgi = [];
        X509Certificate2? sertifika = null;
        DateTimeOffset? damgaZamani = null;
        string? deger = null;
        XmlDocument doc;
        try { doc = XadesImzalayici.Yukle(metin); }
        catch (Exception ex) { return new DogrulamaSonucu(false, ["XML okunamadı: " + ex.Message], bilgi, null, null, null); }

        // Only direct children of the root are searched, and the last matching Signature wins; the
        // digest step below removes this same element by using Last.
        var imza = doc.DocumentElement!.ChildNodes.OfType<XmlElement>()
            .LastOrDefault(e => e.LocalName == "Signature" && e.NamespaceURI == Ds);
        if (imza is null) return new DogrulamaSonucu(false, ["İmza bulunamadı."], bilgi, null, null, null);

        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", Ds);
        ns.AddNamespace("xades", XadesImzalayici.XadesNs);

        var imzaliBilgi = (XmlElement?)imza.SelectSingleNode("ds:SignedInfo", ns);
        var imzaDegeri = (XmlElement?)imza.SelectSingleNode("ds:SignatureValue", ns);
        var x509 = imza.SelectSingleNode("ds:KeyInfo/ds:X509Data/ds:X509Certificate", ns);
        if (imzaliBilgi is null || imzaDegeri is null || x509 is null)
            return new DogrulamaSonucu(false, ["İmza eksik (SignedInfo/SignatureValue/sertifika)."], bilgi, null, null, null);

        // Whitespace is stripped before Base64 decoding, so wrapped certificate text still loads.
        // On failure the error is recorded, and the signature-value check is skipped because
        // sertifika stays null.
        try { sertifika = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Temizle(x509.InnerText))); }
        catch (Exception ex) { hata.Add("Sertifika okunamadı: " + ex.Message); }

        deger = Temizle(imzaDegeri.InnerText);

        // Yalnızca C14N 1.0 (2001) desteklenir.
        var c14n = imzaliBilgi.SelectSingleNode("ds:CanonicalizationMethod/@Algorithm", ns)?.Value ?? "";
        // The comparison is an exact string match, so a missing attribute becomes "" and is
        // reported as unsupported.
        if (c14n != C14n.Kapsayici) hata.Add("Desteklenmeyen kanonikleştirme: " + c14n);

        var belgeKapsandi = false;
        foreach (XmlElement r in imzaliBilgi.SelectNodes("ds:Reference", ns)!)
        {
            var uri = r.GetAttribute("URI");
            var beklenen = Temizle(r.SelectSingleNode("ds:DigestValue", ns)?.InnerText ?? "");
            var ozetYontemi = r.SelectSingleNode("ds:DigestMethod/@Algorithm", ns)?.Value;
            // A reference with any digest method other than SHA-256 is recorded as an error and
            // skipped, so it never counts toward whole-document coverage.
            if (ozetYontemi != "http://www.w3.org/2001/04/xmlenc#sha256") { hata.Add("Desteklenmeyen özet: " + ozetYontemi); continue; }

            byte[] hash;
            if (uri == "")
            {
                // The clone has the signature removed, so the digest covers the document as it was
                // before signing while doc stays intact for the later checks.
                var k = (XmlDocument)doc.CloneNode(true);
                var signNode = k.DocumentElement!.ChildNodes.OfType<XmlElement>()
                    .Last(e => e.LocalName == "Signature" && e.NamespaceURI == Ds);
                k.DocumentElement.RemoveChild(signNode);
                hash = C14n.Sha256(C14n.Belge(k));
                belgeKapsandi = true;
            }
            else if (uri.StartsWith('#'))
            {
                var id = uri[1..];
                // Id targets are looked up only inside the signature element, and the first
                // element with a matching Id is used.
                var hedef = imza.SelectNodes(".//*[@Id]")!.OfType<XmlElement>()
                    .FirstOrDefault(e => e.GetAttribute("Id") == id);
                if (hedef is null) { hata.Add("Referans hedefi yok: " + uri); continue; }
                hash = C14n.Sha256(C14n.Eleman(hedef, false));
            }
            else { hata.Add("Desteklenmeyen referans: " + uri); continue; }

            if (Convert.ToBase64String(hash) != beklenen)
                hata.Add(uri == "" ? "Belge özeti tutmuyor: defter imzadan sonra değiştirilmiş."
                                   : $"Özellik özeti tutmuyor ({uri}).");
        }
        // At least one URI="" reference with a SHA-256 digest must be present, even if every
        // property reference matches.
        if (!belgeKapsandi) hata.Add("İmza belgenin tamamını kapsamıyor (URI=\"\" referansı yok).");

        if (sertifika is not null)
        {
            try
            {
                // SHA-384 is chosen only when the algorithm URI ends with "sha384"; any other
                // value, including a missing one, falls back to SHA-256.
                var hs = (imzaliBilgi.SelectSingleNode("ds:SignatureMethod/@Algorithm", ns)?.Value ?? "").EndsWith("sha384")
                         ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256;
                var kanonik = C14n.Eleman(imzaliBilgi, false);
                var siOzet = hs == HashAlgorithmName.SHA384 ? SHA384.HashData(kanonik) : SHA256.HashData(kanonik);
                var ham = Convert.FromBase64String(deger);
                bool ok;
                // RSA keys are checked with PKCS#1 v1.5 padding; otherwise ECDSA with a
                // fixed-width r||s signature is used. A key of neither kind throws here, and the
                // catch below records the error.
                using (var rsa = sertifika.GetRSAPublicKey())
                {
                    if (rsa is not null)
                        ok = rsa.VerifyHash(siOzet, ham, hs, RSASignaturePadding.Pkcs1);
                    else
                        using (var ec = sertifika.GetECDsaPublicKey()!)
                            ok = ec.VerifyHash(siOzet, ham, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                }
                if (!ok) hata.Add("İmza değeri sertifikayla doğrulanamadı.");
                else bilgi.Add("İmzalayan: " + XadesImzalayici.OkunurAd(sertifika.SubjectName));
            }
            catch (Exception ex) { hata.Add("İmza değeri doğrulanamadı: " + ex.Message); }
        }

        var damga = imza.SelectSingleNode(".//xades:SignatureTimeStamp/xades:EncapsulatedTimeStamp", ns);
        if (damga is null) { if (zamanDamgasiZorunlu) hata.Add("Zaman damgası yok."); else bilgi.Add("Zaman damgası: yok"); }
        else
            try
            {
                if (!Rfc3161TimestampToken.TryDecode(Convert.FromBase64String(Temizle(damga.InnerText)), out var token, out _))
                    hata.Add("Zaman damgası çözümlenemedi.");
                else
                {
                    // The time is stored before the checks below, so an invalid result can still
                    // carry a timestamp time.
                    damgaZamani = token.TokenInfo.Timestamp;
                    // Damganın hash'i de sağlanan imza değerinin gerçekten özeti olmalı.
                    var h = SHA256.HashData(C14n.Eleman(imzaDegeri, false));
                    if (!token.TokenInfo.GetMessageHash().Span.SequenceEqual(h)) hata.Add("Zaman damgası bu imzaya ait değil.");
                    else if (!token.VerifySignatureForHash(h, HashAlgorithmName.SHA256, out _)) hata.Add("Zaman damgasının imzası doğrulanamadı.");
                    else bilgi.Add($"Zaman damgası: {damgaZamani.Value.LocalDateTime:dd.MM.yyyy HH:mm:ss}");
                }
            }
            catch (Exception ex) { hata.Add("Zaman damgası okunamadı: " + ex.Message); }

        // deger and sertifika are returned even when errors exist.
        return new DogrulamaSonucu(hata.Count == 0, hata, bilgi, deger, sertifika, damgaZamani);
    }

    /// <summary>
    /// Removes every whitespace character, for example "AB C\nD=" becomes "ABCD=".
    /// </summary>
    private static string Temizle(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
}
