/*
 * Loads the Schematron rule set for a ledger type and checks a document against it. The rule set
 * is read from an embedded resource under "sch/" and parsed into its namespaces, its root-level
 * lets and its patterns of non-abstract rules, then cached by file name. Dogrula evaluates the
 * global lets once against the document root. For each pattern it then finds the context nodes,
 * evaluates the rule's lets on each node, and runs every assert and report through XPath2. Faulty
 * rule expressions are recorded as "[kural hatası]" entries rather than thrown, and collection
 * stops once there are 200 messages.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Wmhelp.XPath2;
using TaltaVik.Core;

namespace TaltaVik.Dogrulama;

/// <summary>Defter belgelerinin Schematron şemalarına göre denetimi.</summary>
public static class SchematronDogrulayici
{
    private static readonly XNamespace Sch = "http://purl.oclc.org/dsdl/schematron";
    /// <summary>
    /// Keyed by schema file name, so each rule set is parsed once per process; GetOrAdd may run the
    /// factory more than once under contention, but only one result is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Kurallar> Onbellek = new();

    static SchematronDogrulayici()
    {
        // localFunctions:isSorted() - değerlerin sıralı olup olmadığını denetleyen
        // özel fonksiyon; düğüm kümesi ya da tek değer kabul edilir.
        FunctionTable.Inst.Add("localFunctions", "isSorted", 1, XPath2ResultType.Boolean, delegate (XPath2Context ctx, IContextProvider prov, Object[] args)
        {
            // Values are compared with their ordinal-sorted copy, so equal neighbours count as
            // sorted and an empty sequence returns true; for example ["B","a"] stays ["B","a"]
            // when sorted, because 'B' (66) comes before 'a' (97), so it is sorted.
            var degerler = Degerler(args[0]).ToList();
            var beklenen = degerler.OrderBy(s => s, StringComparer.Ordinal).ToList();
            return degerler.SequenceEqual(beklenen);
        }, false);
    }

    /// <summary>Bir düğüm kümesinde ya da bir düğümde Value'ları, değilse
    /// ToString()'ini verir.</summary>
    private static IEnumerable<string> Degerler(Object o)
    {
        if (o is XPath2NodeIterator it)
        {
            // Iterates a clone so the caller's iterator is not used up; node sets coming from
            // Degerlendir are buffered and can be walked again.
            foreach (XPathItem n in it.Clone()) yield return n.Value;
        }
        else if (o is XPathItem item) yield return item.Value;
        else if (o is null) yield break;
        else yield return o.ToString() ?? "";
    }

    /// <summary>Bir Schematron şemasını kural nesnelerine çözer (önbelleklenir).</summary>
    private static Kurallar Yukle(string dosya) => Onbellek.GetOrAdd(dosya, d =>
    {
        var xml = Kaynak.Metin("sch/" + d);
        var doc = XDocument.Parse(xml);
        var ns = new XmlNamespaceManager(new NameTable());
        foreach (var n in doc.Root!.Elements(Sch + "ns"))
            ns.AddNamespace((string)n.Attribute("prefix")!, (string)n.Attribute("uri")!);
        // The fct prefix maps to the same namespace string that isSorted was registered under, so
        // rule tests written as fct:isSorted(...) resolve to it.
        ns.AddNamespace("fct", "localFunctions");
        ns.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
        // abstract=true olan kurallar atlanır.
        var desenler = doc.Root!.Elements(Sch + "pattern").Select(p => p.Elements(Sch + "rule")
            .Where(r => r.Attribute("abstract")?.Value != "true")
            .Select(r => new Kural(
                (string)r.Attribute("context")!,
                LetleriOku(r),
                r.Elements().Where(t => t.Name == Sch + "assert" || t.Name == Sch + "report")
                    .Select(t => new Test(t.Name == Sch + "assert", (string)t.Attribute("test")!, t)).ToList()))
            .ToList()).ToList();
        // Root-level lets become the global variables that every rule on this document sees.
        return new Kurallar(ns, LetleriOku(doc.Root), desenler);
    });

    /// <summary>Bir metni Schematron denetiminden geçirir; hata/uyarı açıklamaları.</summary>
    public static List<string> Dogrula(string metin, DefterTuru tur, string? dosyaAdi = null)
    {
        var k = Yukle(DefterTuruUzanti.SchematronDosyasi(tur));
        var hatalar = new List<string>();
        var navigator = new XPathDocument(new StringReader(metin)).CreateNavigator();
        var baseUri = "file:///" + (dosyaAdi ?? "dosya.xml").Replace('\\', '/');

        var degiskenler = new Dictionary<XmlQualifiedName, object>();
        foreach (var l in k.Genel)
        {
            // Evaluated in document order against the root, so a let can use the ones before it; a
            // failing let is reported and left undefined, so expressions that refer to it may also
            // fail later.
            try { degiskenler[new XmlQualifiedName(l.Ad)] = Degerlendir(l.Ifade, navigator, degiskenler); }
            catch (Exception ex) { hatalar.Add($"[kural hatası] let ${l.Ad}: {ex.Message}"); }
        }

        foreach (var desen in k.Desenler)
        {
            // aynı düğüm birden çok kuralda eşleşirse bir kez işlenir
            var islenen = new HashSet<XPathNavigator>(new NavKarsilastirici());
            foreach (var kural in desen)
            {
                List<XPathNavigator> dugumler;
                try { dugumler = Dugumler(kural.Baglam, navigator, k.Ns, degiskenler); }
                catch (Exception ex) { hatalar.Add($"[kural hatası] context '{kural.Baglam}': {ex.Message}"); continue; }

                foreach (var dugum in dugumler)
                {
                    if (!islenen.Add(dugum)) continue;
                    // A per-node copy keeps rule lets from leaking into the globals or into the
                    // next node.
                    var v = new Dictionary<XmlQualifiedName, object>(degiskenler);
                    foreach (var l in kural.Letler)
                    {
                        try { v[new XmlQualifiedName(l.Ad)] = Degerlendir(l.Ifade, dugum, v); }
                        catch (Exception ex) { hatalar.Add($"[kural hatası] let ${l.Ad}: {ex.Message}"); }
                    }

                    foreach (var t in kural.Testler)
                    {
                        bool sonuc;
                        // The result is reduced to its effective boolean value, and anything that
                        // does not come out as true counts as false.
                        try { sonuc = CoreFuncs.BooleanValue(Degerlendir(t.Ifade, dugum, v)) is bool b && b; }
                        catch (Exception ex) { hatalar.Add($"[kural hatası] '{t.Ifade}': {ex.Message}"); continue; }
                        // An assert produces a message when its test is false, and a report
                        // produces one when its test is true.
                        if (t.Assert ? !sonuc : sonuc)
                            hatalar.Add(Mesaj(t.Mesaj, dugum, k, v, Degerlendir));
                        // The cap is checked after every test, so up to 200 messages are returned
                        // even if the run stops partway.
                        if (hatalar.Count >= 200) return hatalar;
                    }
                }
            }
        }
        return hatalar;

        // base-uri() ifadesi dosyanın konumuna çözülür.
        string Cozumle(string ifade) => ifade.Replace("base-uri()", "'" + baseUri.Replace("'", "''") + "'");

        object Degerlendir(string ifade, XPathNavigator baglam, Dictionary<XmlQualifiedName, object>? degiskenler)
        {
            // The expression is compiled again on every call, using the rule set's namespace
            // prefixes.
            var sonuc = XPath2Expression.Compile(Cozumle(ifade), k.Ns).Evaluate(new NodeProvider(baglam), degiskenler);
            // düğüm kümesi birden çok kez gezilebilsin diye tamponlanır
            return sonuc is XPath2NodeIterator ki ? ki.CreateBufferedIterator() : sonuc;
        }
    }

    /// <summary>&lt;sch:assert&gt;/&lt;sch:report&gt; mesajındaki
    /// &lt;sch:name/&gt; (geçerli düğümün adı) ve &lt;sch:value-of select=…/&gt;
    /// (seçimin değerleri, boşlukla birleşik) yerlerine geçer.</summary>
    private static string Mesaj(XElement m, XPathNavigator dugum, Kurallar k, Dictionary<XmlQualifiedName, object> v, Func<string, XPathNavigator, Dictionary<XmlQualifiedName, object>?, object> degerlendir)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var node in m.Nodes())
        {
            switch (node)
            {
                case XText t: sb.Append(t.Value); break;
                case XElement e when e.Name.LocalName == "value-of":
                    // A selection that fails to evaluate is shown as '?' so the rest of the
                    // message is still produced.
                    try { sb.Append(string.Join(" ", Degerler(degerlendir((string)e.Attribute("select")!, dugum, v)))); }
                    catch { sb.Append('?'); }
                    break;
                case XElement e when e.Name.LocalName == "name":
                    sb.Append(dugum.Name);
                    break;
            }
        }
        // Whitespace from the schema's indentation is collapsed; for example "Tutar\n   hatalı "
        // becomes "Tutar hatalı".
        return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>Context ifadesi üst düzeydeki |'lere ayrılır; mutlak olmayan
    /// yola // eklenir.</summary>
    private static List<XPathNavigator> Dugumler(string baglam, XPathNavigator kok, XmlNamespaceManager ns, Dictionary<XmlQualifiedName, object>? v)
    {
        // For example "a:x | /b[c|d]" gives "//a:x" and "/b[c|d]", so a relative context matches
        // at any depth and the bar inside the predicate is left alone.
        var parcalar = UstDuzeyBol(baglam, '|').Select(p => p.Trim())
            .Select(p => p == "/" ? "/" : p.StartsWith('/') ? p : "//" + p);
        var liste = new List<XPathNavigator>();
        foreach (var parca in parcalar)
        {
            var hedef = XPath2Expression.Compile(parca, ns).Evaluate(new NodeProvider(kok), v);
            if (hedef is XPath2NodeIterator it)
            {
                foreach (var d in it)
                    if (d is XPathNavigator x)
                        liste.Add(x.Clone());
            }
            else if (hedef is XPathNavigator n) liste.Add(n.Clone());
        }
        return liste;
    }

    /// <summary>Bir ifadeyi yalnız üst düzeydeki ayraçla böler; parantez,
    /// köşeli parantez ve tırnak içindekiler bölünmez.</summary>
    private static IEnumerable<string> UstDuzeyBol(string s, char ayrac)
    {
        int derinlik = 0, bas = 0; char? tirnak = null;
        for (int i = 0; i < s.Length; i++)
        {
            var c = s[i];
            // While inside a quote, only the matching closing quote is acted on, so brackets and
            // separators within string literals are ignored.
            if (tirnak is { } q) { if (c == q) tirnak = null; continue; }
            if (c is '"' or '\'') tirnak = c;
            else if (c is '(' or '[') derinlik++;
            else if (c is ')' or ']') derinlik--;
            else if (c == ayrac && derinlik == 0) { yield return s[bas..i]; bas = i + 1; }
        }
        // The remainder after the last separator is always returned, so an empty input yields a
        // single empty part.
        yield return s[bas..];
    }

    private static List<Let> LetleriOku(XElement e) => e.Elements(Sch + "let")
        .Select(l => new Let((string)l.Attribute("name")!, (string)l.Attribute("value")!)).ToList();

    private record Let(string Ad, string Ifade);
    private record Test(bool Assert, string Ifade, XElement Mesaj);
    private record Kural(string Baglam, List<Let> Letler, List<Test> Testler);
    private record Kurallar(XmlNamespaceManager Ns, List<Let> Genel, List<List<Kural>> Desenler);

    /// <summary>Gezginleri belgedeki konumlarına göre karşılaştırır.</summary>
    private sealed class NavKarsilastirici : IEqualityComparer<XPathNavigator>
    {
        public bool Equals(XPathNavigator? a, XPathNavigator? b)
            => a is not null && b is not null && a.IsSamePosition(b);
        /// <summary>
        /// The hash uses only the name and node type, so navigators at the same position hash the
        /// same; different nodes with the same name share a bucket and are told apart by
        /// IsSamePosition.
        /// </summary>
        public int GetHashCode(XPathNavigator n) => (n.LocalName + n.NodeType.ToString()).GetHashCode();
    }
}
