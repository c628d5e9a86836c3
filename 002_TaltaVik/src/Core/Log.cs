/*
 * Appends timestamped, level-tagged lines to a per-month file under the application folder and
 * raises an event so the interface can show every level except Detay. One lock serialises the
 * writes, and file errors are swallowed.
 */
namespace TaltaVik.Core;

public static class Log
{
    /// <summary>
    /// Shared by every call to Yaz so that appends from different threads never interleave within
    /// the file.
    /// </summary>
    private static readonly object Kilit = new();

    /// <summary>Her gunluk satiri eklenirken tetiklenir; arayuz satirlari log penceresine yansitir.</summary>
    public static event Action<string, LogSeviye>? Yazildi;

    /// <summary>Log dosyalarinin tutuldugu klasoer: %AppData%\TaltaVik\log.</summary>
    public static string Klasor => Path.Combine(Ayarlar.UygulamaKlasoru, "log");

    public static void Bilgi(string m) => Yaz(m, LogSeviye.Bilgi);
    public static void Uyari(string m) => Yaz(m, LogSeviye.Uyari);
    public static void Hata(string m) => Yaz(m, LogSeviye.Hata);
    public static void Hata(string m, Exception e) => Yaz($"{m}: {e.Message}", LogSeviye.Hata);
    public static void Basari(string m) => Yaz(m, LogSeviye.Basari);

    /// <summary>Teknik ayrinti; yalnizca dosyaya yazilir, arayuze yansimaz.</summary>
    public static void Detay(string m) => Yaz(m, LogSeviye.Detay);

    public static void Yaz(string mesaj, LogSeviye seviye)
    {
        // Her cagri bu ayin dosyasini acar (ertesi aya gecince otomatik yenisine duser, bos log birakmaz);
        // append + lock birden cok is parcacigindan gelen satirlarin karismasini onler
        var satir = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{seviye}] {mesaj}";
        lock (Kilit)
        {
            try
            {
                Directory.CreateDirectory(Klasor);
                File.AppendAllText(Path.Combine(Klasor, $"taltavik-{DateTime.Now:yyyy-MM}.log"), satir + Environment.NewLine);
            }
            catch { /* kilitli/salt-okunur diskte log hatasi programi dusurmesin */ }
        }
        // Raised after the lock is released, even if the file write failed, so subscribers run on
        // the calling thread without holding up other writers.
        if (seviye != LogSeviye.Detay) Yazildi?.Invoke(mesaj, seviye);
    }
}
