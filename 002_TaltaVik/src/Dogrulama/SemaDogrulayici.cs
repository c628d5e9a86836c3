using System.IO;
using System.Xml;
using System.Xml.Schema;
using TaltaVik.Core;

namespace TaltaVik.Dogrulama;

public static class SemaDogrulayici
{
    private static readonly object Kilit = new();
    private static XmlSchemaSet? _semaKumesi;

    private static XmlSchemaSet SemaKumesi()
    {
        lock (Kilit)
        {
            if (_semaKumesi is not null) return _semaKumesi;

            var cozucu = new KaynakCozucu();
            var kume = new XmlSchemaSet { XmlResolver = cozucu };
            using (var xs = XmlReader.Create(Kaynak.Ac("xsd/edefter.xsd"),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = cozucu, CloseInput = true },
                "kaynak:///xsd/edefter.xsd"))
                kume.Add(null, xs);
            kume.Compile();
            return _semaKumesi = kume;
        }
    }

    /// <summary>
    /// Reads the whole document so every error event fires. Warnings are reported but dropped by
    /// the handler, and an empty list means the document is valid. Malformed XML stops reading and
    /// adds one message on top of the capped ones, so the list can end up one longer than azami.
    /// </summary>
    public static List<string> Dogrula(string metin, int azami = 50)
    {
        var hatalar = new List<string>();
        var ayar = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = SemaKumesi(),
            DtdProcessing = DtdProcessing.Prohibit,
            ValidationFlags = XmlSchemaValidationFlags.ProcessIdentityConstraints | XmlSchemaValidationFlags.AllowXmlAttributes
                              | XmlSchemaValidationFlags.ReportValidationWarnings
        };
        ayar.ValidationEventHandler += (_, e) =>
        {
            // Once azami errors are stored, later errors are ignored, but reading continues to the
            // end.
            if (e.Severity == XmlSeverityType.Error && hatalar.Count < azami)
                hatalar.Add($"satır {e.Exception.LineNumber}: {e.Message}");
        };
        try
        {
            using var xr = XmlReader.Create(new StringReader(metin), ayar);
            while (xr.Read()) { }
        }
        catch (XmlException xe)
        {
            // XML ciddi hatalıysa okuyucu çöker — bu da "desteklenmiyor" demek değil, "belgeyi okuyamadık" demek
            hatalar.Add($"XML hatası satır {xe.LineNumber}: {xe.Message}");
        }
        return hatalar;
    }

    private sealed class KaynakCozucu : XmlResolver
    {
        public override Uri ResolveUri(Uri? taban, string? goreceli)
        {
            var ad = goreceli ?? "";
            if (ad.StartsWith("http://www.xbrl.org/", StringComparison.OrdinalIgnoreCase))
                return new Uri("kaynak:///xsd/" + ad[(ad.LastIndexOf('/') + 1)..]);
            if (Uri.TryCreate(ad, UriKind.Absolute, out var mutlak) && mutlak.Scheme == "kaynak") return mutlak;
            return new Uri(taban ?? new Uri("kaynak:///xsd/"), ad);
        }

        public override object? GetEntity(Uri mutlakUri, string? role, Type? ofObjectToReturn)
        {
            // For kaynak URIs, the leading slash is stripped and the path unescaped to get the
            // resource name. Any other scheme keeps only the file name under xsd/.
            var ad = mutlakUri.Scheme == "kaynak" ? Uri.UnescapeDataString(mutlakUri.AbsolutePath.TrimStart('/')) : "xsd/" + Path.GetFileName(mutlakUri.AbsolutePath);
            if (Kaynak.Var(ad)) return Kaynak.Ac(ad);
            // Missing DTDs yield an empty stream, so a reference to one does not stop the schema
            // load.
            if (ad.EndsWith(".dtd", StringComparison.OrdinalIgnoreCase)) return new MemoryStream();
            throw new FileNotFoundException($"Şema bulunamadı: {mutlakUri}");
        }
    }
}
