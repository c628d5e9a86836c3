/*
 * Keeps marker files in a gib-kayit folder under the application folder, recording that a ledger
 * zip was sent or rejected. Each marker holds the time, the zip path and the message. Markers
 * stored beside the zips in the older way can be moved into this folder, and a month's markers can
 * be archived.
 */
using System.Security.Cryptography;
using System.Text;
using TaltaVik.Core;

namespace TaltaVik.Gib;

public static class GibKayit
{
    private static string Klasor => Path.Combine(Ayarlar.UygulamaKlasoru, "gib-kayit");

    /// <summary>
    /// The marker name is the zip's base name plus the first 10 hex digits of a SHA1 of its
    /// lowercased directory. Same-named zips in different folders therefore get separate markers,
    /// e.g. "X_&lt;10 hex&gt;.gonderildi".
    /// </summary>
    private static string Yol(string zip, string uzanti)
    {
        var tam = Path.GetFullPath(zip);
        var ozet = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Path.GetDirectoryName(tam)!.ToLowerInvariant())))[..10];
        return Path.Combine(Klasor, Path.GetFileNameWithoutExtension(tam) + "_" + ozet + uzanti);
    }

    private static void Yaz(string yol, string metin)
    {
        Directory.CreateDirectory(Klasor);
        File.WriteAllText(yol, metin);
    }

    public static void Gonderildi(string zip, string mesaj) =>
        Yaz(Yol(zip, ".gonderildi"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{zip}\n{mesaj}");

    /// <summary>
    /// A zip counts as sent if it has its own marker, or if a GIB- prefixed file sits beside it. It
    /// also counts as sent if any folder's marker shares its base name (the name, "_" and the 10
    /// hex digits, so "X_2.zip"'s marker does not count for "X.zip").
    /// </summary>
    public static bool GonderildiMi(string zip) =>
        File.Exists(Yol(zip, ".gonderildi")) || BeratIndiMi(zip) || AdlaKayitliMi(zip, ".gonderildi");

    private static bool AdlaKayitliMi(string zip, string uzanti) =>
        Directory.Exists(Klasor)
        && Directory.GetFiles(Klasor, Path.GetFileNameWithoutExtension(zip) + "_??????????" + uzanti).Length != 0;

    public static void Reddedildi(string zip, string mesaj) =>
        Yaz(Yol(zip, ".reddedildi"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{zip}\n{mesaj}");

    /// <summary>
    /// Only the path-specific marker counts here, unlike GonderildiMi.
    /// </summary>
    public static bool ReddedildiMi(string zip) => File.Exists(Yol(zip, ".reddedildi"));

    public static bool BeratIndiMi(string zip) =>
        File.Exists(Path.Combine(Path.GetDirectoryName(zip)!, "GIB-" + Path.GetFileName(zip)));

    /// <summary>
    /// Moves markers starting with kimlik-yyyyMM- into a timestamped arsiv subfolder and returns
    /// how many were moved. For example, kimlik 1234567890, 2024 and 3 give the pattern
    /// "1234567890-202403-*". The archive folder is created only when a match exists.
    /// </summary>
    public static int AyKayitlariniArsivle(string kimlik, int yil, int ay)
    {
        if (!Directory.Exists(Klasor)) return 0;
        var arsiv = Path.Combine(Klasor, "arsiv", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var sayi = 0;
        foreach (var dosya in Directory.GetFiles(Klasor, $"{kimlik}-{yil}{ay:00}-*"))
        {
            Directory.CreateDirectory(arsiv);
            File.Move(dosya, Path.Combine(arsiv, Path.GetFileName(dosya)), true);
            sayi++;
        }
        return sayi;
    }

    public static void EskiIsaretleriTasi(string klasor)
    {
        if (!Directory.Exists(klasor)) return;
        foreach (var (desen, uzanti) in new[] { ("*.zip.gibpaket", ".gonderildi"), ("*.zip.gibred", ".reddedildi") })
        {
            foreach (var dosya in Directory.GetFiles(klasor, desen))
            {
                try
                {
                    // Cuts at the last ".zip", so "a.zip.gibpaket" gives "a.zip". The old file's
                    // write time becomes the marker time, and the old file is deleted only after
                    // the new marker is written. A failure is logged and that file is left in
                    // place.
                    var zip = dosya[..dosya.LastIndexOf(".zip", StringComparison.OrdinalIgnoreCase)] + ".zip";
                    Yaz(Yol(zip, uzanti), $"{File.GetLastWriteTime(dosya):yyyy-MM-dd HH:mm:ss}\n{zip}\n{File.ReadAllText(dosya).Trim()}");
                    File.Delete(dosya);
                }
                catch (Exception h)
                {
                    Log.Uyari(Path.GetFileName(dosya) + " taşınamadı: " + h.Message);
                }
            }
        }
    }
}
