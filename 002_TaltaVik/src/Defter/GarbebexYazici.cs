/*
 * Collects the values to write back to the accounting software from a prepared month folder. For
 * each part, Hesapla locates the K and Y ledgers, their own certificates and the tax authority's
 * GIB-prefixed copies through Bul. It reads hashes and signature values through Yukle-based
 * readers. Missing files or signatures throw, while mismatches between files are appended to the
 * caller's uyarilar list. Each part yields MD5 rows plus signature, certificate and
 * counter-signature rows per kind, and a ledger report row is added once for the whole folder.
 */
using TaltaVik.Core;
using TaltaVik.Servis;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;

namespace TaltaVik.Defter;

/// <summary>Garbebex'ya yazılacak bir özet satırı.</summary>
public record GarbebexOzet(
    long PartNo,
    string Tip,
    string Deger,
    string Kaynak,
    long? OkumaPartNo = null)
{
    /// <summary>Okuma için kullanılacak parça numarası; verilmemişse <see cref="PartNo"/>.</summary>
    public long Okuma => OkumaPartNo ?? PartNo;
}

/// <summary>
/// İmzalı defter ve beratlar ile GİB onaylı beratlardan Garbebex'ya yazılacak özetleri çıkarır.
/// Her parça için defterlerin MD5'i, defter/berat imza değerleri ve GİB karşı imzası alınır;
/// eşleşmeyenler uyarı olarak bildirilir. Defter raporu varsa imza değeri ayrıca eklenir.
/// </summary>
public static class GarbebexYazici
{
    private const string Ds = "http://www.w3.org/2000/09/xmldsig#";
    private const string Xades = "http://uri.etsi.org/01903/v1.3.2#";

    public static List<GarbebexOzet> Hesapla(string klasor, IEnumerable<DefterNo> parcalar, int yil, int ay, List<string> uyarilar)
    {
        if (!Directory.Exists(klasor))
            throw new EDefterHatasi("Klasör yok: " + klasor + ". Önce 2. adımı (defter oluştur) yapın.");

        var sonuc = new List<GarbebexOzet>();

        foreach (var d in parcalar)
        {
            var ek = d.ParcaEki;
            // Bul skips GIB- names by default, so these are the locally signed ledgers.
            var kDef = Bul(klasor, "-K-" + ek + ".xml");
            var yDef = Bul(klasor, "-Y-" + ek + ".xml");
            // The hash covers the file bytes as they sit on disk, in lower-case hex.
            sonuc.Add(new GarbebexOzet(d.PartNo, "K", Md5(kDef), Path.GetFileName(kDef)));
            sonuc.Add(new GarbebexOzet(d.PartNo, "Y", Md5(yDef), Path.GetFileName(yDef)));

            foreach (var (tur, def) in new[] { ("K", kDef), ("Y", yDef) })
            {
                var beratYolu = Bul(klasor, $"-{tur}B-{ek}.xml");
                // Same suffix, but only a GIB-prefixed name matches, which selects the returned
                // copy.
                var gibBerat = Bul(klasor, $"-{tur}B-{ek}.xml", gib: true);

                var defterImzasi = ImzaDegeri(def) ?? throw new EDefterHatasi(Path.GetFileName(def) + " imzasız.");
                var beratImzasi = ImzaDegeri(beratYolu) ?? throw new EDefterHatasi(Path.GetFileName(beratYolu) + " imzasız.");
                var gibKarsiImza = KarsiImzaDegeri(gibBerat)
                         ?? throw new EDefterHatasi(Path.GetFileName(gibBerat) + " içinde GİB imzası (CounterSignature) yok.");

                // All whitespace is removed from the whole certificate text so that line wrapping
                // cannot hide a match. A miss only adds a warning.
                if (!Normal(File.ReadAllText(beratYolu)).Contains(defterImzasi))
                    uyarilar.Add(Path.GetFileName(beratYolu) + " bu klasördeki defterin imzasını taşımıyor (defter sonradan değişmiş olabilir).");
                var gibImza = ImzaDegeri(gibBerat);
                // A returned copy without a readable Signature skips this comparison.
                if (gibImza is not null && gibImza != beratImzasi)
                    uyarilar.Add(Path.GetFileName(gibBerat) + " bu klasördeki beratla eşleşmiyor.");

                // Row types are the kind plus a letter, so "K" with "S" gives "KS".
                sonuc.Add(new GarbebexOzet(d.PartNo, tur + "S", defterImzasi, Path.GetFileName(def)));
                sonuc.Add(new GarbebexOzet(d.PartNo, tur + "B", beratImzasi, Path.GetFileName(beratYolu)));
                sonuc.Add(new GarbebexOzet(d.PartNo, tur + "G", gibKarsiImza, Path.GetFileName(gibBerat)));
            }
        }

        // Defter raporu (GİB onaylı kopyası hariç)
        var dr = Directory.GetFiles(klasor, "*-DR-*.xml").FirstOrDefault(f => !Path.GetFileName(f).StartsWith("GIB-"));
        if (dr is not null)
        {
            var drImzasi = ImzaDegeri(dr);
            if (drImzasi is not null)
                sonuc.Add(new GarbebexOzet(yil * 100 + ay, "DR", drImzasi, Path.GetFileName(dr), parcalar.Select(p => p.PartNo).DefaultIfEmpty(ay).Last()));
        }

        return sonuc;
    }

    private static string Bul(string klasor, string son, bool gib = false)
    {
        var dosya = Directory.GetFiles(klasor, "*" + son)
                             .FirstOrDefault(x => Path.GetFileName(x).StartsWith("GIB-") == gib);
        if (dosya is null)
            throw new EDefterHatasi((gib ? "GİB onaylı berat (GIB-…" + son + ")" : "…" + son + " dosyası")
                                    + " klasörde yok. " + (gib ? "Önce 3. adımda beratları GİB'den indirin." : "Önce 2. adımı (defter oluştur) yapın."));
        return dosya;
    }

    private static string Md5(string dosya)
    {
        using var f = File.OpenRead(dosya);
        return Convert.ToHexStringLower(MD5.HashData(f));
    }

    private static string Normal(string s) => Regex.Replace(s, @"\s+", "");  // boşlukları yok say

    /// <summary>Belgeler DTD işlenmeden ve dış varlık çözülmeden okunur.</summary>
    private static XmlDocument Yukle(string dosya)
    {
        // Whitespace is preserved so that the text nodes read back match the file contents.
        var belge = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        using var okuyucu = XmlReader.Create(dosya, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        });
        belge.Load(okuyucu);
        return belge;
    }

    /// <summary>İlk <c>Signature</c> öğesinin <c>SignatureValue</c> değeri (boşluksuz).</summary>
    public static string? ImzaDegeri(string dosya)
    {
        var belge = Yukle(dosya);
        // This is the first match in document order among ds:Signature elements at any depth.
        var sig = belge.GetElementsByTagName("Signature", Ds);
        if (sig.Count == 0) return null;
        var sv = ((XmlElement)sig[0]!).GetElementsByTagName("SignatureValue", Ds);
        return sv.Count == 0 ? null : Normal(sv[0]!.InnerText);
    }

    /// <summary>GİB'in beratı onayladığı değer — <c>CounterSignature.SignatureValue</c>.</summary>
    public static string? KarsiImzaDegeri(string dosya)
    {
        var belge = Yukle(dosya);
        var cs = belge.GetElementsByTagName("CounterSignature", Xades);
        if (cs.Count == 0) return null;
        // Only the first counter-signature's first ds:SignatureValue is read, and its text is
        // returned without whitespace, like the other signature values.
        var sv = ((XmlElement)cs[0]!).GetElementsByTagName("SignatureValue", Ds);
        return sv.Count == 0 ? null : Normal(sv[0]!.InnerText);
    }
}
