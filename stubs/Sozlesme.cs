/*
 * Garbebex ve GİB servislerinin yayınladığı WSDL sözleşmesi yerine geçer: programın kayıtlı
 * sözleşmesini (002_TaltaVik/kurallar/sozlesme/*.wsdl) diskten okuyup ?wsdl isteğine olduğu gibi
 * verir. Dosya değiştikçe yeniden okunur; istek elemanından işlem adını, işlemden cevap elemanının
 * adını çıkarır ve taklidin yazdığı cevap alanlarıyla sözleşmedekileri karşılaştırıp farkları günlüğe yazar.
 */
using System.Xml.Linq;

namespace TaltaVik.Stubs;

/// <summary>
/// GetYanitla, Islem and Cikti each call Tazele first, which, under a lock on the instance,
/// re-reads the file only when its resolved path or UTC write time changes. Coz maps each request
/// element to its operation through the portType input message, and each operation to its response
/// element through the output message. When the file is missing or cannot be parsed, both maps are
/// emptied, so Islem returns the element name itself and Cikti returns the operation name plus
/// "Response" (sendDocumentFile → sendDocumentFileResponse). A missing file is logged once, until
/// it reappears.
/// </summary>
public sealed class Sozlesme
{
    private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
    private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";

    private readonly string _dosyaAdi;
    private readonly string? _klasor;
    private readonly Dictionary<string, string[]> _yanitAlanlari;
    private (string Yol, DateTime Zaman)? _okunan;
    private bool _eksikBildirildi;

    public string? Metin { get; private set; }
    /// <summary>İstek elemanı → işlem.</summary>
    public Dictionary<string, string> GirdiIslem { get; private set; } = new();
    /// <summary>İşlem → cevap elemanı.</summary>
    public Dictionary<string, string> CiktiEleman { get; private set; } = new();

    /// <param name="yanitAlanlari">İşlem → taklidin cevapta yazdığı alanlar (sözleşmeyle karşılaştırmak için).</param>
    public Sozlesme(string dosyaAdi, string? klasor, Dictionary<string, string[]> yanitAlanlari)
    {
        _dosyaAdi = dosyaAdi;
        _klasor = klasor;
        _yanitAlanlari = yanitAlanlari;
    }

    /// <summary>GET: ?wsdl ile sözleşmeyi, yoksa 404 ile kullanım notunu yazar.</summary>
    public async Task GetYanitla(HttpContext ctx, string postNotu)
    {
        Tazele();
        if (ctx.Request.Query.ContainsKey("wsdl") && Metin is { } wsdl)
        {
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            await ctx.Response.WriteAsync(wsdl);
            return;
        }
        ctx.Response.StatusCode = 404;
        await ctx.Response.WriteAsync(ctx.Request.Query.ContainsKey("wsdl") ? _dosyaAdi + " bulunamadı.\n" : postNotu);
    }

    /// <summary>Aday yollar: verilen klasör, sonra yukarı doğru depo içindeki kurallar/sozlesme, en son çıktıya kopyalanan.</summary>
    public string? Yol()
    {
        if (_klasor != null) return Path.Combine(_klasor, _dosyaAdi);
        foreach (var bas in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            for (var d = new DirectoryInfo(bas); d != null; d = d.Parent)
            {
                var aday = Path.Combine(d.FullName, "002_TaltaVik", "kurallar", "sozlesme", _dosyaAdi);
                if (File.Exists(aday)) return aday;
            }
        var kopya = Path.Combine(AppContext.BaseDirectory, "sozlesme", _dosyaAdi);
        return File.Exists(kopya) ? kopya : null;
    }

    /// <summary>Dosya değişmişse yeniden okur. Yoksa ya da çözülemezse varsayılan adlandırma kullanılır.</summary>
    public void Tazele()
    {
        lock (this)
        {
            var yol = Yol();
            if (yol == null || !File.Exists(yol))
            {
                if (!_eksikBildirildi) Log.Yaz("sözleşme", $"{_dosyaAdi} bulunamadı; işlem adları istek elemanından, cevaplar <işlem>Response olarak.");
                _eksikBildirildi = true;
                _okunan = null; Metin = null; GirdiIslem = new(); CiktiEleman = new();
                return;
            }
            _eksikBildirildi = false;
            var zaman = File.GetLastWriteTimeUtc(yol);
            if (_okunan is { } o && o.Yol == yol && o.Zaman == zaman) return;
            _okunan = (yol, zaman);
            Metin = File.ReadAllText(yol);
            try { Coz(XDocument.Parse(Metin)); Log.Yaz("sözleşme", $"{yol} okundu ({CiktiEleman.Count} işlem)."); }
            catch (Exception e) { GirdiIslem = new(); CiktiEleman = new(); Log.Yaz("sözleşme", $"{yol} çözülemedi: {e.Message}"); }
        }
    }

    public string Islem(string istekElemani)
    {
        Tazele();
        return GirdiIslem.GetValueOrDefault(istekElemani) ?? istekElemani;
    }

    public string Cikti(string islem)
    {
        Tazele();
        return CiktiEleman.GetValueOrDefault(islem) ?? islem + "Response";
    }

    private void Coz(XDocument doc)
    {
        static string? Yerel(string? q) => q == null ? null : q[(q.IndexOf(':') + 1)..];
        var tipler = new Dictionary<string, (string? Taban, List<string> Alanlar)>();
        foreach (var ct in doc.Descendants(Xsd + "complexType"))
        {
            var ad = (string?)ct.Attribute("name");
            if (ad == null) continue;
            tipler[ad] = (Yerel((string?)ct.Descendants(Xsd + "extension").FirstOrDefault()?.Attribute("base")),
                ct.Descendants(Xsd + "element").Select(e => (string?)e.Attribute("name")).OfType<string>().ToList());
        }
        var elemanTip = doc.Descendants(Xsd + "schema").SelectMany(s => s.Elements(Xsd + "element"))
            .Where(e => e.Attribute("name") != null)
            .ToDictionary(e => (string)e.Attribute("name")!, e => Yerel((string?)e.Attribute("type")) ?? (string)e.Attribute("name")!);
        var mesaj = doc.Descendants(Wsdl + "message").Where(m => m.Attribute("name") != null)
            .ToDictionary(m => (string)m.Attribute("name")!, m => Yerel((string?)m.Element(Wsdl + "part")?.Attribute("element")) ?? "");
        var girdi = new Dictionary<string, string>();
        var cikti = new Dictionary<string, string>();
        foreach (var op in doc.Descendants(Wsdl + "portType").Elements(Wsdl + "operation"))
        {
            var ad = (string?)op.Attribute("name");
            if (ad == null) continue;
            var gm = Yerel((string?)op.Element(Wsdl + "input")?.Attribute("message"));
            var cm = Yerel((string?)op.Element(Wsdl + "output")?.Attribute("message"));
            if (gm != null && mesaj.TryGetValue(gm, out var ge) && ge.Length > 0) girdi[ge] = ad;
            if (cm != null && mesaj.TryGetValue(cm, out var ce) && ce.Length > 0) cikti[ad] = ce;
        }
        GirdiIslem = girdi;
        CiktiEleman = cikti;

        List<string> TumAlanlar(string tip, int derinlik = 0)
        {
            if (derinlik > 20 || !tipler.TryGetValue(tip, out var t)) return new();
            var l = t.Taban != null ? TumAlanlar(t.Taban, derinlik + 1) : new();
            l.AddRange(t.Alanlar);
            return l;
        }
        // Taklidin yazdığı alanlar sözleşmede yoksa program "tanımsız alan" uyarısı verir: burada önceden söylenir.
        foreach (var (islem, alanlar) in _yanitAlanlari)
        {
            if (!cikti.TryGetValue(islem, out var el)) { Log.Yaz("sözleşme", $"{_dosyaAdi}: '{islem}' işlemi yok."); continue; }
            var bilinen = TumAlanlar(elemanTip.GetValueOrDefault(el) ?? el);
            var eksik = alanlar.Where(a => !bilinen.Contains(a)).ToList();
            if (eksik.Count > 0) Log.Yaz("sözleşme", $"{_dosyaAdi}: '{islem}' cevabında sözleşmede olmayan alan(lar): {string.Join(", ", eksik)}");
        }
    }
}
