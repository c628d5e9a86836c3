/*
 * Produces canonical XML bytes for signing, for a whole document or for a single element. To
 * canonicalize an element, the subtree is imported into a new document, and the namespace
 * declarations it inherited from its ancestors are copied onto the new root. That keeps the
 * subtree's prefixes resolvable once it is cut loose from its parents.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace TaltaVik.Imza;

/// <summary>XML imzası için kanonikleştirme — kapsayıcı (C14N 1.0) ya da dışlayıcı (Exclusive C14N).</summary>
public static class C14n
{
    public const string Kapsayici = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
    public const string Ozel      = "http://www.w3.org/2001/10/xml-exc-c14n#";

    /// <summary>Belgenin tamamını kanonikleştirir.</summary>
    public static byte[] Belge(XmlDocument doc)
    {
        // Comments are excluded from the canonical output.
        var dsig = new XmlDsigC14NTransform(includeComments: false);
        dsig.LoadInput(doc);
        return Oku((Stream)dsig.GetOutput(typeof(Stream)));
    }

    /// <summary>Eleman alt ağacı — üst elemanlardan gelen ad alanı bildirimleri elemana taşınarak kanonikleştirilir.
    /// ozel = true ise Exclusive c14n.</summary>
    public static byte[] Eleman(XmlElement el, bool ozel = false)
    {
        // Whitespace is preserved so that text nodes, and therefore the digest, match the source
        // subtree.
        var kopya = new XmlDocument { PreserveWhitespace = true };
        var kok = (XmlElement)kopya.ImportNode(el, true);
        kopya.AppendChild(kok);
        foreach (var (onek, uri) in KapsamdakiNamespaceler(el))
        {
            string ad = onek.Length == 0 ? "xmlns" : "xmlns:" + onek;
            // A declaration already on the element wins over an inherited one with the same
            // prefix.
            if (!kok.HasAttribute(ad)) kok.SetAttribute(ad, uri);
        }
        Transform donusum = ozel
            ? new XmlDsigExcC14NTransform(includeComments: false)
            : new XmlDsigC14NTransform(includeComments: false);
        donusum.LoadInput(kopya);
        return Oku((Stream)donusum.GetOutput(typeof(Stream)));
    }

    /// <summary>Elemanın üstlerinde bildirilmiş ad alanları (en yakın bildirim geçerli); önek → URI.</summary>
    public static Dictionary<string, string> KapsamdakiNamespaceler(XmlElement el)
    {
        var sonuc = new Dictionary<string, string>();
        // The walk starts at the parent and moves upward; TryAdd keeps the first prefix it finds,
        // which is the nearest declaration. Default-namespace declarations with an empty value are
        // not recorded.
        for (var ust = el.ParentNode as XmlElement; ust is not null; ust = ust.ParentNode as XmlElement)
        {
            foreach (XmlAttribute a in ust.Attributes)
            {
                if (a.Prefix == "xmlns") sonuc.TryAdd(a.LocalName, a.Value);
                else if (a.Name == "xmlns" && a.Value.Length > 0) sonuc.TryAdd("", a.Value);
            }
        }
        return sonuc;
    }

    public static byte[] Sha256(byte[] veri) => SHA256.HashData(veri);

    static byte[] Oku(Stream s)
    {
        using var bellek = new MemoryStream();
        s.CopyTo(bellek);
        return bellek.ToArray();
    }
}
