/*
 * Holds the user's editable settings, loaded from and saved to ayarlar.json in the per-user
 * application data folder. Yukle returns defaults when the file is missing or unreadable, and it
 * moves an untouched legacy output folder to the directory named in the vendor's config. The
 * password is stored only as a base64 blob protected with Windows DPAPI for the current user. The
 * non-serialised Parola property exposes it in clear.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TaltaVik.Core;

/// <summary>Kullanicinin degistirdigi her sey: sunucu bilgileri, dosya yollari, anahtarlar.</summary>
public class Ayarlar
{
    /// <summary>Garbebex dizini bulunamazsa varsayilan olarak kullanilan klasor (eski kurulumlarda kalma, gecis icin).</summary>
    public const string EskiVarsayilan = @"C:\eDefter";

    /// <summary>Ayarlarin, programin calistigi yerden bagimsiz her zaman yazildigi klasor.</summary>
    public static string UygulamaKlasoru => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaltaVik");

    private static string Dosya => Path.Combine(UygulamaKlasoru, "ayarlar.json");

    public long MusteriNo { get; set; }
    public string KullaniciAdi { get; set; } = "";

    /// <summary>Varsayilan, Garbebex'nin imzali-dosya dizini; bulunamazsa EskiVarsayilan.</summary>
    public string CiktiKlasoru { get; set; } = GarbebexImzaliDizini() ?? EskiVarsayilan;

    /// <summary>Garbebex'nin garbebex.edefter.config'indeki <c>imzaliDosyaDizini</c> - Garbebex'nin kendi imzaladigi dosyalarin yazildigi yer.</summary>
    public static string? GarbebexImzaliDizini()
    {
        // Candidate install roots are tried in this order; the first config whose root has a
        // non-empty imzaliDosyaDizini element wins.
        foreach (var kok in new[] { @"C:\GarbebexEDefter", @"C:\Program Files\GarbebexEDefter", @"C:\Program Files (x86)\GarbebexEDefter" })
        {
            try
            {
                var dosya = Path.Combine(kok, "garbebex.edefter.config");
                if (!File.Exists(dosya)) continue;
            
                // A missing element or a load failure moves on to the next root rather than
                // failing.
                var dizin = System.Xml.Linq.XDocument.Load(dosya).Root?.Element("imzaliDosyaDizini")?.Value?.Trim();
                if (!string.IsNullOrEmpty(dizin)) return dizin;
            }
            catch { }
        }
        return null;
    }

    public ImzaKaynagi ImzaKaynagi { get; set; }
    public string Pkcs11Kutuphanesi { get; set; } = "";

    /// <summary>Son kez kullanilan sertifikanin parmak izi.</summary>
    public string? SonSertifikaParmakIzi { get; set; }

    public bool ZamanDamgasiKullan { get; set; } = true;
    public ZamanDamgasiKaynagi ZamanDamgasiKaynagi { get; set; }
    public string OzelZamanDamgasiUrl { get; set; } = "";
    public bool Dogrula { get; set; } = true;
    public bool SchematronDogrula { get; set; } = true;

    public bool GibGonderimEtkin { get; set; }

    public bool PortalDonemOnerildi { get; set; }

    public Dictionary<string, string> BeratDonemleri { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    public string Parola
    {
        get
        {
            if (string.IsNullOrEmpty(SifreliParola)) return "";
            // A missing blob, bad base64, or data protected by another Windows user all read as an
            // empty string rather than throwing.
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(SifreliParola), null, DataProtectionScope.CurrentUser));
            }
            catch
            {
                return "";
            }
        }
        // An empty value clears the blob; any other value is encrypted at once, whether or not it
        // is later saved.
        set => SifreliParola = string.IsNullOrEmpty(value)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Kullanici "hatirla" derse sifreli tutulur; yoksa diske yazilmaz.</summary>
    public string? SifreliParola { get; set; }
    public bool ParolayiHatirla { get; set; }

    // --- Ayarlarin okunup yazilmasi ---

    public static Ayarlar Yukle()
    {
        try
        {
            if (File.Exists(Dosya))
            {
                var ayarlar = JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(Dosya), Json.Secenek) ?? new Ayarlar();

                // Eski kurulumlarda hic degistirilmemis klasor C:\eDefter olarak kalmis olabilir; varsa Garbebex'nin imzali-dosya dizinine alinir.
                if (string.Equals(ayarlar.CiktiKlasoru.TrimEnd(Path.DirectorySeparatorChar), EskiVarsayilan, StringComparison.OrdinalIgnoreCase))
                {
                    var garbebex = GarbebexImzaliDizini();
                    // The folder is moved only when the configured directory exists now; otherwise
                    // the legacy folder stays.
                    if (garbebex != null && Directory.Exists(garbebex))
                    {
                        ayarlar.CiktiKlasoru = garbebex;
                        // Saved at once so the next load keeps the new folder; a failed save does
                        // not stop loading.
                        try { ayarlar.Kaydet(); } catch { }
                        Log.Bilgi("Defter klasörü Garbebex'nın imzalı dosya dizinine alındı: " + garbebex);
                    }
                }
                return ayarlar;
            }
        }
        catch (Exception hata)
        {
            Log.Uyari("Ayarlar okunamadı: " + hata.Message);
        }
        return new Ayarlar();
    }

    public void Kaydet()
    {
        Directory.CreateDirectory(UygulamaKlasoru);
        // This changes the instance itself, so after saving without ParolayiHatirla the Parola
        // getter returns an empty string.
        if (!ParolayiHatirla) SifreliParola = null; // hatirlatilmayan parola diske yazilmaz
        File.WriteAllText(Dosya, JsonSerializer.Serialize(this, Json.Secenek));
    }
}
