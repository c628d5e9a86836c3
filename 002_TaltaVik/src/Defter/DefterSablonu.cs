/*
 * Turns a raw ledger or receipt XML body into the upload form. It strips any leading BOM and XML
 * declaration, prepends a declaration and a stylesheet instruction, and wraps the body in a root
 * element that carries the namespace declarations. Bilgi supplies the prefix, root name and
 * stylesheet for each DefterTuru. Berat also needs the signed ledger's size and signature value,
 * so the ledger must be signed before its receipt is built.
 */
using System.Text.RegularExpressions;
using TaltaVik.Core;
using TaltaVik.Dogrulama;

namespace TaltaVik.Defter;

/// <summary>
/// Defter/berat gövdesini yüklemeye uygun biçime çevirir: eski XML bildirimini atar, başa XML bildirimi
/// ile xml-stylesheet ekler ve gövdeyi namespace bildirimleri taşıyan kök etiketiyle sarar.
/// </summary>
public static class DefterSablonu
{
    /// <summary>
    /// {0} is filled with the root prefix by string.Format; the other prefixes are fixed.
    /// </summary>
    private const string Nsler =
        "xmlns:{0}=\"http://www.edefter.gov.tr\" xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" " +
        "xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
        "xsi:schemaLocation=\"http://www.edefter.gov.tr ../xsd/edefter.xsd\"";

    /// <summary>
    /// For example, E gives envanter:defter with envanter.xslt, and both YB and KB give
    /// edefter:berat. Any other type throws ArgumentOutOfRangeException.
    /// </summary>
    private static (string onek, string kok, string xslt) Bilgi(DefterTuru t) => t switch
    {
        DefterTuru.Y => ("edefter", "defter", "yevmiye"),
        DefterTuru.K => ("edefter", "defter", "kebir"),
        DefterTuru.DR => ("edefter", "defterraporu", "defterraporu"),
        DefterTuru.E => ("envanter", "defter", "envanter"),
        DefterTuru.YB or DefterTuru.KB => ("edefter", "berat", "berat"),
        DefterTuru.EB => ("envanter", "berat", "berat"),
        _ => throw new ArgumentOutOfRangeException(nameof(t))
    };

    /// <summary>Başındaki eski XML bildirimini/processing-instruction'u atıp başlangıç etiketinden başlar.</summary>
    private static string Govde(string ham)
    {
        // The BOM is removed first so the declaration check below can see "<?xml" at position 0.
        ham = ham.TrimStart('\uFEFF');
        // Only the text up to the first "?>" is cut; any whitespace after it is kept.
        if (ham.StartsWith("<?xml", StringComparison.Ordinal))
            ham = ham[(ham.IndexOf("?>", StringComparison.Ordinal) + 2)..];
        return ham;
    }

    /// <summary>Defter dosyası (yevmiye/kebir/envanter/defterraporu).</summary>
    public static string Defter(string ham, DefterTuru t)
    {
        var govde = Govde(ham);
        // Gövde zaten kök etiketiyle başlıyorsa başlığı olduğu gibi bırak — yalnız XML bildirimi eklenir.
        var baslangic = govde.TrimStart();
        // A body that already starts with an edefter or envanter element only gets the
        // declaration, with no newline, no stylesheet and no wrapping root. The check looks at the
        // prefix only.
        if (baslangic.StartsWith("<edefter:", StringComparison.Ordinal) || baslangic.StartsWith("<envanter:", StringComparison.Ordinal))
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + govde;
        var (onek, kok, xslt) = Bilgi(t);
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
               $"<?xml-stylesheet type=\"text/xsl\" href=\"{xslt}.xslt\"?>\n" +
               $"<{onek}:{kok} {string.Format(Nsler, onek)}>\n" +
               govde +
               $"</{onek}:{kok}>";
    }

    /// <summary>
    /// Berat dosyası. Gövdedeki defter boyutu alanına imzalı defterin MB cinsinden boyutu (2 hane) yazılır,
    /// defterin imza değeri kök kapanmadan önce ds:SignatureValue olarak eklenir.
    /// </summary>
    public static string Berat(string hamBerat, DefterTuru beratTuru, string defterImzaDegeri, long imzaliDefterBoyutu)
    {
        var (onek, kok, xslt) = Bilgi(beratTuru);
        var govde = Govde(hamBerat);

        // "0.800000" → Dosya Boyutu kartı "0.800000 MB" diye basıyordu; "0.80" ondalık düzenle aynı.
        var mb = Math.Round(imzaliDefterBoyutu / 1048576.0, 2, MidpointRounding.AwayFromZero)
            .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // mb is the byte count divided by 1048576, rounded half away from zero to two places and
        // printed with a point through the invariant culture. For example, 838860 bytes gives
        // 0.7999… and becomes "0.80". The pattern needs unit "countable" and a context id ending
        // in "_context"; only the first match is replaced.
        var desen = new Regex(
            "(<gl-bus:measurableQuantity unitRef=\"countable\" contextRef=\"[A-Za-z]+_context\">)[0-9.]+(</gl-bus:measurableQuantity>)");
        var yeni = govde;
        // Without a match the body is used unchanged and only a warning is logged, so the receipt
        // is still produced.
        if (desen.IsMatch(govde))
            yeni = desen.Replace(govde, "${1}" + mb + "${2}", 1);
        else
            Log.Uyari("Berat gövdesinde defter boyutu alanı (measurableQuantity) bulunamadı; Garbebex biçimi değişmiş olabilir.");

        // Son alan her zaman ds:SignatureValue
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?> \n" +
               $"<?xml-stylesheet type=\"text/xsl\" href=\"{xslt}.xslt\"?> \n" +
               $"<{onek}:{kok} {string.Format(Nsler, onek)}> \n" +
               yeni +
               $"<ds:SignatureValue>{defterImzaDegeri}</ds:SignatureValue></{onek}:{kok}>";
    }
}
