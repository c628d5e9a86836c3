/*
 * Keeps this device's license state as JSON in the shared application-data folder. The private key
 * and salt are stored only as base64 of DPAPI machine-scope ciphertext, with a fixed extra entropy
 * value. Loading yields an empty record when the file is missing or unreadable. Saving replaces
 * the file through a temporary copy. Key and salt are decrypted only on request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaltaVik.Core;
using TaltaVik.Sunucu.Sozlesme;

namespace TaltaVik.Lisans;

/// <summary>
/// Bu cihazın yerelde sakladığı lisans bilgisi.
///
/// Özel anahtar (ECDsa, PKCS#8) ve cihaz tuzu Windows DPAPI ile makine kapsamında şifrelenip
/// saklanır.
/// </summary>
public sealed class LisansKaydi
{
    public static string Klasor =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TaltaVik");

    private static string Dosya => Path.Combine(Klasor, "lisans.json");

    /// <summary>Bu cihazın kimliği</summary>
    public Guid? CihazId { get; set; }
    /// <summary>
    /// Base64 of the DPAPI-protected PKCS#8 private key, set by AnahtarKaydet and read back by
    /// AnahtarAl.
    /// </summary>
    public string? SifreliAnahtar { get; set; }
    public string? SifreliTuz { get; set; }
    public ImzaliLisans? Lisans { get; set; }
    public DateTimeOffset? SonYenilemeUtc { get; set; }

    /// <summary>Sayım lisansının kimliği</summary>
    public Guid? SayimLisansId { get; set; }

    /// <summary>Devam eden sayımda işaretlenmiş kayıtlar — yalnız burada (yerel)</summary>
    public HashSet<string> Sayilanlar { get; set; } = new();

    /// <summary>Son yenilemede bilinen kullanım</summary>
    public int? SonKullanilan { get; set; }

    // DPAPI için ek entropi
    private static readonly byte[] Ek = "TaltaVik.Lisans.v1"u8.ToArray();

    /// <summary>Lisans dosyasını okur; yoksa ya da okunamazsa boş bir kayıt döner.</summary>
    public static LisansKaydi Yukle()
    {
        try
        {
            if (File.Exists(Dosya))
            {
                // A file holding JSON null also yields a fresh record.
                return JsonSerializer.Deserialize<LisansKaydi>(File.ReadAllText(Dosya), Json.Secenek) ?? new LisansKaydi();
            }
        }
        catch (Exception e)
        {
            // A read or parse failure is logged and treated like a missing file, so callers always
            // get a record.
            Log.Uyari("Lisans kaydı okunamadı: " + e.Message);
        }
        return new LisansKaydi();
    }

    /// <summary>Kaydı önce geçici dosyaya yazar, sonra asıl dosyanın yerine taşır.</summary>
    public void Kaydet()
    {
        Directory.CreateDirectory(Klasor);
        var gecici = Dosya + ".yeni";
        File.WriteAllText(gecici, JsonSerializer.Serialize(this, Json.Secenek));
        // The move overwrites the target, so an interrupted write leaves the previous lisans.json
        // untouched.
        File.Move(gecici, Dosya, true);
    }

    /// <summary>
    /// The encrypted key and salt are kept, and the change lives only in memory until Kaydet is
    /// called.
    /// </summary>
    public void Sifirla()
    {
        CihazId = null;
        Lisans = null;
        SonYenilemeUtc = null;
        SayimLisansId = null;
        Sayilanlar.Clear();
        SonKullanilan = null;
    }

    public ECDsa? AnahtarAl()
    {
        // Returns null when nothing is stored or decryption fails.
        var veri = Coz(SifreliAnahtar);
        if (veri == null) { return null; }
        try
        {
            var anahtar = EcDsa.Create();
            anahtar.ImportPkcs8PrivateKey(veri, out _);
            return anahtar;
        }
        finally
        {
            // The decrypted key bytes are wiped whether or not the import succeeds.
            CryptographicOperations.ZeroMemory(veri);
        }
    }

    public void AnahtarKaydet(ECDsa anahtar)
    {
        var veri = anahtar.ExportPkcs8PrivateKey();
        try
        {
            SifreliAnahtar = Sifrele(veri);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(veri);
        }
    }

    /// <summary>
    /// The caller receives the decrypted salt bytes.
    /// </summary>
    public byte[]? TuzAl() => Coz(SifreliTuz);

    public void TuzKaydet(byte[] tuz)
    {
        SifreliTuz = Sifrele(tuz);
    }

    private static string Sifrele(byte[] veri) =>
        Convert.ToBase64String(ProtectedData.Protect(veri, Ek, DataProtectionScope.LocalMachine));

    /// <summary>
    /// Empty input and CryptographicException both map to null; no other exception is caught here.
    /// </summary>
    private static byte[]? Coz(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) { return null; }
        try
        {
            return ProtectedData.Unprotect(Convert.FromBase64String(metin), Ek, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
