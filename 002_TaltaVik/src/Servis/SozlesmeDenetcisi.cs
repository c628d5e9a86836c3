/*
 * Parses a WSDL text into its operations, named complex types with their fields and base type,
 * top-level schema elements and service address, and reduces that model to a sorted set of text
 * lines. The checker downloads the live WSDL and parses both it and the saved reference copy. It
 * then compares their line sets: lines only in the new set are reported as added, and lines only
 * in the old set as removed. The download is cached, and a report file is written only when
 * something differs. Unreachable servers, errors and non-WSDL responses return the reference
 * contract with a not-reached report instead of throwing.
 */
using System.Net.Http;
using System.Xml.Linq;
using TaltaVik.Core;

namespace TaltaVik.Servis;

/// <summary>
/// Bir SOAP servisinin WSDL sözleşmesini (tanımını) okuyan yardımcı. Tanımı okur; işlemleri,
/// istek/cevap şemalarını ve alanları listeler.
/// </summary>
public class Sozlesme
{
    /// <summary>Servisin (WSDL'deki) yayın adresi.</summary>
    public string? Adres { get; private set; }

    private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
    private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";

    /// <summary>Hedef namespace.</summary>
    public string HedefNamespace { get; private set; } = "";

    /// <summary>Bir tipin bildirdiği alan.</summary>
    public record Alan(string Ad, string Tip, bool Zorunlu, bool Coklu);

    /// <summary>
    /// A named complexType holds its own fields in document order and the local name of the type it
    /// extends, if any.
    /// </summary>
    public class Tip
    {
        public string? Taban;
        public string Ad = "";
        public List<Alan> KendiAlanlari = new();
    }

    /// <summary>Elemanlar: webservis giriş noktası -> tip adı.</summary>
    public Dictionary<string, string> Elemanlar { get; } = new();

    /// <summary>Tipler: tip adı -> tip.</summary>
    public Dictionary<string, Tip> Tipler { get; } = new();

    /// <summary>İşlemler: işlem adı -> (istek tipi, cevap tipi)</summary>
    public Dictionary<string, (string Girdi, string Cikti)> Islemler { get; } = new();

    /// <summary>Bu tipin (ve tüm taban tiplerinin) bildirdiği alanlar, taban tiplerden başlayarak.</summary>
    public List<Alan> TumAlanlar(string tipAdi)
    {
        // Inherited fields come first because the base chain is walked recursively. If B extends
        // A, A has x and B has y, the result is [x, y]. An unknown type name, including a base not
        // in Tipler, contributes nothing.
        var alanlar = new List<Alan>();
        if (!Tipler.TryGetValue(tipAdi, out var tip)) { return alanlar; }
        if (tip.Taban != null) { alanlar.AddRange(TumAlanlar(tip.Taban)); }
        alanlar.AddRange(tip.KendiAlanlari);
        return alanlar;
    }

    /// <summary>
    /// Sözleşmenin "imzası": işlemler, tipler ve alanlar — sıralı bir küme olarak. İki kümenin
    /// farkı, eklenen ve kaldırılan maddeleri verir.
    /// </summary>
    public System.Collections.Generic.SortedSet<string> ParmakIzi()
    {
        // The ordinal comparer keeps ordering and equality culture-independent, so fingerprints
        // built on different machines compare alike.
        var parmak = new System.Collections.Generic.SortedSet<string>(StringComparer.Ordinal);
        foreach (var (ad, (istek, cevap)) in Islemler)
        {
            // Request and response are element names, so renaming either one shows as one removed
            // and one added line.
            parmak.Add($"işlem {ad}: {istek} → {cevap}");
        }
        foreach (var tip in Tipler.Values)
        {
            if (tip.Taban != null) { parmak.Add($"tip {tip.Ad} (taban: {tip.Taban})"); }
            int sira = 0;
            foreach (var alan in tip.KendiAlanlari)
            {
                // The #sira position index makes order part of the signature. With old fields [a,
                // b], inserting n first removes "a #0" and "b #1" and adds "n #0", "a #1" and "b
                // #2". The " zorunlu" marker written here is what SozlesmeRaporu.Kritik searches
                // for.
                parmak.Add($"alan {tip.Ad}.{alan.Ad} : {alan.Tip}{(alan.Zorunlu ? " zorunlu" : "")}{(alan.Coklu ? " çoklu" : "")} #{sira++}");
            }
        }
        // hedef namespace da imzaya girer
        parmak.Add("namespace " + HedefNamespace);
        return parmak;
    }

    /// <summary>WSDL metnini ayrıştırır.</summary>
    public static Sozlesme Coz(string wsdlMetni)
    {
        var doc = XDocument.Parse(wsdlMetni);
        // The targetNamespace is taken from the root definitions element; if it is absent, an
        // empty string is used.
        var sonuc = new Sozlesme { HedefNamespace = (string?)doc.Root?.Attribute("targetNamespace") ?? "" };

        // Tipler
        foreach (var ct in doc.Descendants(Xsd + "complexType"))
        {
            // Descendants also finds anonymous nested complexTypes; having no name, they are
            // skipped.
            var ad = (string?)ct.Attribute("name");
            if (ad == null) { continue; }
            var tip = new Tip { Ad = ad };
            // Only the first extension is taken as the base, and field elements are collected from
            // the whole subtree, including nested ones.
            var ext = ct.Descendants(Xsd + "extension").FirstOrDefault();
            if (ext != null) { tip.Taban = YerelAd((string?)ext.Attribute("base")); }
            foreach (var e in ct.Descendants(Xsd + "element"))
            {
                var eAd = (string?)e.Attribute("name");
                if (eAd == null) { continue; }
                // An absent minOccurs or maxOccurs counts as "1". A field is required unless
                // minOccurs is "0" or it is nillable, and repeated when maxOccurs is anything but
                // "1", e.g. "unbounded". A missing type attribute becomes "?".
                var min = (string?)e.Attribute("minOccurs") ?? "1";
                var max = (string?)e.Attribute("maxOccurs") ?? "1";
                var nil = (string?)e.Attribute("nillable") == "true";
                tip.KendiAlanlari.Add(new Alan(eAd, YerelAd((string?)e.Attribute("type")) ?? "?", min != "0" && !nil, max != "1"));
            }
            // A later complexType with the same name replaces the earlier one.
            sonuc.Tipler[ad] = tip;
        }

        // Elemanlar (istek/cevap giriş noktaları)
        foreach (var sema in doc.Descendants(Xsd + "schema"))
        foreach (var el in sema.Elements(Xsd + "element"))
        {
            // Only direct children of schema are read, so these are entry elements, not fields
            // inside types.
            var ad = (string?)el.Attribute("name");
            var tip = YerelAd((string?)el.Attribute("type"));
            if (ad != null && tip != null) { sonuc.Elemanlar[ad] = tip; }
        }

        // Mesaj -> eleman
        var mesajEleman = doc.Descendants(Wsdl + "message")
            .ToDictionary(m => (string?)m.Attribute("name")!, m => YerelAd((string?)m.Element(Wsdl + "part")?.Attribute("element")) ?? "");

        // İşlemler
        foreach (var op in doc.Descendants(Wsdl + "portType").Elements(Wsdl + "operation"))
        {
            // Input and output message names are stripped of their prefix and mapped through each
            // message's part element; a missing message or mapping yields "".
            var ad = (string?)op.Attribute("name");
            var istekMesaj = YerelAd((string?)op.Element(Wsdl + "input")?.Attribute("message"));
            var cevapMesaj = YerelAd((string?)op.Element(Wsdl + "output")?.Attribute("message"));
            sonuc.Islemler[ad!] = (istekMesaj != null && mesajEleman.TryGetValue(istekMesaj, out var i) ? i : "", cevapMesaj != null && mesajEleman.TryGetValue(cevapMesaj, out var c) ? c : "");
        }

        // adres (servis tanımındaki address elementi)
        sonuc.Adres = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "address")?.Attribute("location")?.Value;

        return sonuc;
    }

    /// <summary>
    /// Drops everything up to the first colon: "tns:Foo" becomes "Foo", while "Foo" and null are
    /// returned unchanged.
    /// </summary>
    private static string? YerelAd(string? q)
    {
        if (q == null) { return null; }
        var i = q.IndexOf(':');
        return i < 0 ? q : q[(i + 1)..];
    }
}

/// <summary>Sözleşme denetçisinin sonucu — kayıtlı sözleşme ile servisin yayınladığı.</summary>
public record SozlesmeRaporu(
    string Servis,
    bool Erisildi,
    IReadOnlyList<string> Eklenen,
    IReadOnlyList<string> Kaldirilan,
    string? Hata)
{
    public bool Degisti => Eklenen.Count > 0 || Kaldirilan.Count > 0;

    /// <summary>
    /// Bu değişim programı etkileyebilir mi? Evet: bir madde kalktı/değişti ya da eklenen
    /// maddelerden biri zorunlu bir alan veya yeni bir işlem. Sadece isteğe bağlı alan
    /// eklenmesi kritik sayılmaz.
    /// </summary>
    public bool Kritik => Kaldirilan.Count > 0 || Eklenen.Any(e =>e.Contains(" zorunlu") || e.StartsWith("işlem"));

    /// <summary>
    /// Builds the text shown to the user and written to the change report file, listing removed
    /// lines before added ones.
    /// </summary>
    public string Ozet()
    {
        if (!Erisildi) { return $"{Servis}: sözleşme kontrol edilemedi ({Hata})."; }
        if (!Degisti) { return $"{Servis}: servis sözleşmesi değişmemiş."; }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{Servis}: SERVİS SÖZLEŞMESİ DEĞİŞMİŞ{(Kritik ? " (programı etkileyebilir)" : " (isteğe bağlı eklemeler, büyük olasılıkla sorun yok)")}");
        foreach (var s in Kaldirilan) { sb.AppendLine("  - kaldırıldı/değişti: " + s); }
        foreach (var s in Eklenen) { sb.AppendLine("  + eklendi/değişti:   " + s); }
        // TrimEnd drops the final AppendLine newline.
        return sb.ToString().TrimEnd();
    }
}

/// <summary>
/// Sunucunun yayınladığı WSDL'i indirip kayıtlı tanımla imzasını karşılaştıran denetçi. İndirilen
/// tanım önbellek klasörüne yazılır; değişiklik varsa raporu da ayrı bir dosyaya kaydedilir.
/// </summary>
public static class SozlesmeDenetcisi
{
    /// <summary>
    /// One shared client is used for every check; exceeding the 20-second limit throws and lands in
    /// the catch below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static string OnbellekKlasoru =>
        Path.Combine(Ayarlar.UygulamaKlasoru, "sozlesme");

    public static async Task<(Sozlesme Yeni, SozlesmeRaporu Rapor)> Denetle(
        string servis, string referansKaynak, string wsdlUrl)
    {
        // The reference is parsed before the try, so a failure to read or parse it reaches the
        // caller instead of becoming a report.
        var referans = Sozlesme.Coz(Kaynak.Metin(referansKaynak));

        try
        {
            var indirilen = await Http.GetStringAsync(wsdlUrl);
            // sunucu hazır değilse tanım yerine bir web sayfası döndürebiliyor — bunu sözleşme
            // değişikliğiymiş sanma.
            if (!indirilen.Contains("definitions", StringComparison.Ordinal))
            {
                // Erisildi is false, so Ozet reports that the check could not be made rather than
                // listing changes.
                return (referans, new SozlesmeRaporu(servis, false, Array.Empty<string>(), Array.Empty<string>(), "servis tanımı yerine bir web sayfası döndü (servis bakımda olabilir ya da tanım dışarıya kapalı); kayıtlı tanım kullanılıyor"));
            }
            var yeni = Sozlesme.Coz(indirilen);

            Directory.CreateDirectory(OnbellekKlasoru);
            // Cached under the reference file's own name and overwritten on every successful
            // download, before any comparison.
            File.WriteAllText(Path.Combine(OnbellekKlasoru, Path.GetFileName(referansKaynak)), indirilen);

            var eski = referans.ParmakIzi();
            var simdi = yeni.ParmakIzi();

            // Set difference in each direction. A field whose type or required flag changed
            // appears once in each list.
            var rapor = new SozlesmeRaporu(
                servis,
                true,
                simdi.Except(eski).ToList(),
                eski.Except(simdi).ToList(),
                null);

            if (rapor.Degisti)
            {
                // değişiklik raporunu ayrı bir dosyaya yaz
                var zaman = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // The local timestamp in the name gives one file per run that found changes.
                File.WriteAllText(Path.Combine(OnbellekKlasoru, $"{servis}-degisiklik-{zaman}.txt"), rapor.Ozet());
            }

            // The freshly parsed contract is returned even when it differs from the reference.
            return (yeni, rapor);
        }
        catch (Exception e)
        {
            // erişilemedi — kayıtlı tanım kullanılıyor; denetçi hata fırlatmaz.
            return (referans, new SozlesmeRaporu(servis, false, Array.Empty<string>(), Array.Empty<string>(), e.Message));
        }
    }
}
