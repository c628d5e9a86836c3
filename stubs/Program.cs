/*
 * TaltaVik'in bu makinede ulaşamadığı dört sunucunun yerine geçen test taklitlerinin giriş noktası:
 * Garbebex e-Defter servisi (SOAP 1.1, Download, zaman damgası vekili), GİB e-Defter servisi
 * (SOAP 1.2 + WS-Security) ve lisans sunucusu, tek bir kapıda (127.0.0.1:<port>) farklı yollarda.
 *
 *   dotnet run --project stubs -- [port] [--veri garbebex-veri.json] [--sozlesme klasör]
 *
 * port: varsayılan 8765. --veri (ya da TALTAVIK_STUB_VERI): Garbebex verisi; dosya yoksa
 * stubs/garbebex-veri.json'dan kopyalanır. --sozlesme (ya da TALTAVIK_STUB_SOZLESME): garbebex.wsdl
 * ve gib.wsdl'in klasörü; verilmezse depodaki 002_TaltaVik/kurallar/sozlesme.
 *
 *   /garbebex                  Garbebex SOAP (POST), sözleşme: /garbebex?wsdl
 *   /garbebex/Download         defter ZIP'i (POST, token/sirketId/donemId/defterNo/defterTipi)
 *   /garbebex/zamandamgasi     RFC 3161 zaman damgası vekili (X-TOKEN ister)
 *   /tsa                       RFC 3161 zaman damgası sunucusu (oturumsuz; Ayarlar'daki özel sunucu için)
 *   /gib                       GİB e-Defter SOAP 1.2 (POST), sözleşme: /gib?wsdl; portal: /gib/portal
 *   /api/v1/...                lisans sunucusu: her zaman 403
 */
using TaltaVik.Stubs;

var port = 8765;
string? veriYolu = Environment.GetEnvironmentVariable("TALTAVIK_STUB_VERI");
string? sozlesmeKlasoru = Environment.GetEnvironmentVariable("TALTAVIK_STUB_SOZLESME");
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--veri" when i + 1 < args.Length: veriYolu = args[++i]; break;
        case "--sozlesme" when i + 1 < args.Length: sozlesmeKlasoru = args[++i]; break;
        case var p when int.TryParse(p, out var n) && n is > 0 and < 65536: port = n; break;
        default:
            Console.Error.WriteLine($"Bilinmeyen argüman: {args[i]}\nKullanım: TaltaVik.Stubs [port] [--veri dosya.json] [--sozlesme klasör]");
            return 2;
    }
}

// Paketle gelen veri: projenin klasöründeki garbebex-veri.json (bin/… altından yukarı aranır).
string? PaketVerisi()
{
    foreach (var bas in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        for (var d = new DirectoryInfo(bas); d != null; d = d.Parent)
        {
            if (File.Exists(Path.Combine(d.FullName, "TaltaVik.Stubs.csproj")))
                return Path.Combine(d.FullName, "garbebex-veri.json");
            if (File.Exists(Path.Combine(d.FullName, "stubs", "TaltaVik.Stubs.csproj")))
                return Path.Combine(d.FullName, "stubs", "garbebex-veri.json");
        }
    return null;
}
var paket = PaketVerisi();
veriYolu = Path.GetFullPath(veriYolu ?? paket ?? "garbebex-veri.json");
if (!File.Exists(veriYolu))
{
    if (paket == null || !File.Exists(paket)) { Console.Error.WriteLine($"Veri dosyası yok: {veriYolu}"); return 2; }
    Directory.CreateDirectory(Path.GetDirectoryName(veriYolu)!);
    File.Copy(paket, veriYolu);
    Log.Yaz("taklit", $"{veriYolu} yoktu; {paket} kopyalandı.");
}
GarbebexVeri veri;
try { veri = GarbebexVeri.Oku(veriYolu); }
catch (Exception e) { Console.Error.WriteLine($"{veriYolu} okunamadı: {e.Message}"); return 2; }

var garbebex = new GarbebexServisi(veri, veriYolu, new Sozlesme("garbebex.wsdl", sozlesmeKlasoru, GarbebexServisi.YanitAlanlari));
var zamanDamgasi = new ZamanDamgasiSunucusu(garbebex.OturumAcik);
var gib = new GibServisi(new Sozlesme("gib.wsdl", sozlesmeKlasoru, new()
{
    ["sendDocumentFile"] = ["return"], ["getBatchStatus"] = ["return"], ["receiveDocumentFile"] = ["return"],
}), () => veri.Ayarlar.GibIslemeSorgusu);
garbebex.Sozlesme.Tazele();
gib.Sozlesme.Tazele();

var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 1L << 30);
var app = builder.Build();

app.Map("/garbebex", garbebex.Soap11);
app.Map("/garbebex/Download", garbebex.Indir);
app.Map("/garbebex/zamandamgasi", ctx => zamanDamgasi.Isle(ctx, oturumGerekli: true));
app.Map("/tsa", ctx => zamanDamgasi.Isle(ctx, oturumGerekli: false));
app.Map("/gib", gib.Soap12);
app.Map("/gib/portal", ctx => ctx.Response.WriteAsync("GİB e-Defter portalı bu test ortamında yok (taklit sunucu).\n"));
app.Map("/api/v1/{**yol}", LisansSunucusu.Reddet);
app.MapFallback(async ctx =>
{
    ctx.Response.StatusCode = 404;
    await ctx.Response.WriteAsync("Bu yol taklit sunucuda yok. Yollar: /garbebex, /garbebex/Download, /garbebex/zamandamgasi, /tsa, /gib, /api/v1/...\n");
});

Log.Yaz("taklit", $"http://127.0.0.1:{port} dinleniyor; veri: {veriYolu}");
Log.Yaz("taklit", $"zaman damgası sertifikası: {zamanDamgasi.Sertifika.Subject}; GİB karşı imza sertifikası: {gib.Sertifika.Subject}");
await app.RunAsync();
return 0;

namespace TaltaVik.Stubs
{
    /// <summary>Taklitlerin tek satırlık günlüğü (standart çıktı).</summary>
    public static class Log
    {
        private static readonly object Kilit = new();
        public static void Yaz(string kaynak, string metin)
        {
            lock (Kilit) Console.WriteLine($"{DateTime.Now:HH:mm:ss} [{kaynak}] {metin}");
        }
    }
}
