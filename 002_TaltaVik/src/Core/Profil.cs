/*
 * Holds the technical service settings, with built-in defaults that a profil.json beside the
 * executable can override. Aktif reads that file once, on first access, and caches the result for
 * the rest of the process. An unreadable or malformed file leaves the defaults in place and logs a
 * warning. OrnekYaz writes the defaults out as a starting template.
 */
namespace TaltaVik.Core;

/// <summary>
/// Programin dokunmadigi teknik sabitler: WSDL ve uc adresleri, istemci surumu.
/// Kodun icinde degil, diskte tutulur; Garbebex degisirse
/// yeniden derleme gerekmesin diye.
/// Dosya yoksa varsayilan degerler kullanilir.
/// </summary>
public class Profil
{
    public GarbebexProfil Garbebex { get; set; } = new();
    public GibProfil Gib { get; set; } = new();

    /// <summary>Zamanli gonderim sunucusu (TaltaVikSunucu).</summary>
    public SunucuProfil Sunucu { get; set; } = new();

    /// <summary>Donem baslangici (YYYYAA).</summary>
    public int KebirBeratTekBasinaIlkDonem { get; set; } = 202501;


    public class GarbebexProfil
    {
        public string SoapUrl { get; set; } = "https://auygs.garbebex.com.tr/GarbebexEDefterServer2/GarbebexEDefterSOAP";
        public string WsdlUrl { get; set; } = "https://auygs.garbebex.com.tr/GarbebexEDefterServer2/GarbebexEDefterSOAP?wsdl";
        public string DownloadUrl { get; set; } = "https://auygs.garbebex.com.tr/GarbebexEDefterServer2/Download";
        public string ZamanDamgasiProxyUrl { get; set; } = "http://auyg.garbebex.com.tr/GarbebexProxyServlet";
        public string IstemciSurumu { get; set; } = "v1.14.01";

        /// <summary>Garbebex'nin "onaylanan dosyalari paketle" hazir bayragi.</summary>
        public long XmlHazirKodu { get; set; } = 1000;

        public int XmlDurumBeklemeSn { get; set; } = 5;
        public int XmlDurumAzamiDeneme { get; set; } = 120;
    }

    public class GibProfil
    {
        public string Url { get; set; } = "https://edefter.gib.gov.tr/edefter/services/EDefterWsPort";
        public string WsdlUrl { get; set; } = "https://edefter.gib.gov.tr/edefter/services/EDefterWsPort?wsdl";

        /// <summary>E-Defter portalinin giris adresi.</summary>
        public string PortalUrl { get; set; } = "https://edefter.gib.gov.tr/global/login";
    }

    public class SunucuProfil
    {
        public string Url { get; set; } = "https://api.sunucu.example";
    }

    public static string DosyaYolu => Path.Combine(AppContext.BaseDirectory, "profil.json");

    private static Profil? _aktif;

    public static Profil Aktif
    {
        get
        {
            // Cached after the first read and never reset, so edits to profil.json take effect
            // only after the process restarts.
            if (_aktif != null) return _aktif;
            // Defaults are taken before the file is read, so a failed read still returns a
            // usable instance; the cache is set only once the file has been read.
            var profil = new Profil();
            if (File.Exists(DosyaYolu))
            {
                try
                {
                    // A JSON null literal deserialises to null, hence the fallback; properties
                    // absent from the file keep the values set by their initialisers, including
                    // inside the nested objects.
                    profil = System.Text.Json.JsonSerializer.Deserialize<Profil>(File.ReadAllText(DosyaYolu), Json.Secenek) ?? new Profil();
                    Log.Detay("profil.json okundu.");
                }
                catch (Exception hata)
                {
                    Log.Uyari("profil.json okunamadı, varsayılanlar kullanılıyor: " + hata.Message);
                }
            }
            return _aktif = profil;
        }
    }

    /// <summary>
    /// Serialises a fresh instance, so the written file always contains the built-in defaults and
    /// never the currently loaded values.
    /// </summary>
    public static void OrnekYaz(string yol) =>
        File.WriteAllText(yol, System.Text.Json.JsonSerializer.Serialize(new Profil(), Json.Secenek));
}
