/*
 * Manages the licence lifecycle against a remote server: activation creates or reuses a device
 * ECDSA key, sends its public half and a hardware digest, and stores the returned device id, salt
 * and signed licence. Later calls for renewal, per-client permission and usage data go through
 * ImzaliGonder, which signs each request with that stored device key. Every licence document
 * received is checked against the public key embedded in the assembly before it is persisted. The
 * lazily loaded record is the shared state: all writes to it happen under Kilit and end with
 * Kaydet, and Degisti fires after each change.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TaltaVik.Core;
using TaltaVik.Sunucu.Sozlesme;

namespace TaltaVik.Lisans;

/// <summary>Lisans sunucusu istemcisi — etkinleştirme, yenileme ve mükellef izni.</summary>
public static partial class LisansYoneticisi
{
    static readonly object Kilit = new();

    /// <summary>Lisans belgesi değiştiğinde (etkinleme/yenileme) kabuk başlığı yenilesin diye.</summary>
    public static event Action? Degisti;

    /// <summary>Profilde sunucu adresi tanımlı olduğu sürece lisans denetimi etkin.</summary>
    public static bool Etkin => !string.IsNullOrWhiteSpace(Profil.Aktif.Sunucu.Url);

    /// <summary>
    /// The record is loaded from storage once, on first access, under the lock; later reads return
    /// the cached instance.
    /// </summary>
    static LisansKaydi Kayit { get { lock (Kilit) return _kayit ??= LisansKaydi.Yukle(); } }
    static LisansKaydi? _kayit;

    /// <summary>Etkin lisans belgesi (imza + bitiş tarihi doğrulanır); geçersiz ya da süresi dolmuşsa null.</summary>
    public static LisansBelgesi? Belge
        => Kayit.Lisans is { } il ? LisansDogrulayici.Dogrula(il, SunucuAnahtari.Value, DateTimeOffset.UtcNow) : null;

    /// <summary>
    /// Checks run in order, so an unconfigured server or an inactive licence is reported before
    /// expiry is looked at.
    /// </summary>
    public static string DurumMetni()
    {
        if (!Etkin) return "Lisans denetimi kapalı";
        if (!Aktive) return "Lisans etkinleştirilmedi";
        var b = Belge;
        if (b is null) return "Lisans süresi doldu — yenileyin";
        // Rounds up partial days, so 1.2 days left shows as 2 and any time under a day shows as 1.
        int gun = (int)Math.Ceiling((b.DonemBitisUtc - DateTimeOffset.UtcNow).TotalDays);
        // The used/max count is shown only if it was recorded for this same licence id, so a count
        // left from an older licence is never shown against a new quota.
        string tutar = Kayit.SayimLisansId == b.LisansId && Kayit.SonKullanilan is { } k ? $"{k}/{b.AzamiMukellef}" : $"en fazla {b.AzamiMukellef}";
        return $"Lisans: {b.BuroUnvani} · {tutar} mükellef · {gun} gün";
    }

    // ── etkinleştirme ──
    public static async Task Etkinlestir(string aktivasyonKodu, CancellationToken iptal = default)
    {
        if (!Etkin) throw new EDefterHatasi("Lisans sunucusu adresi tanımlı değil (profil.json → Sunucu.Url).");
        // Reuses an existing device key if one is stored; otherwise it creates a new P-256 key,
        // whose public part goes to the server as base64url SubjectPublicKeyInfo.
        var yeniAnahtar = Kayit.AnahtarAl() ?? EcDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            var istek = new AktivasyonIstegi(aktivasyonKodu.Trim(), Environment.MachineName,
                Base64Url.Kodla(yeniAnahtar.ExportSubjectPublicKeyInfo()), DonanimOzeti(), Surum);
            using var yanit = await Http.PostAsJsonAsync(Adres("/api/v1/aktivasyon"), istek, JsonSerializerOptions.Web, iptal);
            await HataVarsaFirlat(yanit, iptal);
            var sonuc = (await yanit.Content.ReadFromJsonAsync<AktivasyonYaniti>(JsonSerializerOptions.Web, iptal))!;
            // The document is verified before anything is written, so a rejected response leaves
            // the stored record unchanged.
            var b = LisansDogrulayici.Dogrula(sonuc.Lisans, SunucuAnahtari.Value, DateTimeOffset.UtcNow)
                    ?? throw new EDefterHatasi("Sunucudan gelen lisans belgesi doğrulanamadı. Program sürümü sunucuyla uyumsuz olabilir.");
            // Device id, key, salt, licence and renewal time are all written and saved under one
            // lock, so they stay consistent with each other.
            lock (Kilit)
            {
                Kayit.CihazId = sonuc.CihazId;
                Kayit.AnahtarKaydet(yeniAnahtar);
                Kayit.TuzKaydet(Base64Url.Coz(sonuc.MukellefTuzu));
                Kayit.Lisans = sonuc.Lisans;
                Kayit.SonYenilemeUtc = DateTimeOffset.UtcNow;
                Kayit.Kaydet();
            }
            Log.Basari($"Lisans etkinleştirildi: {b.BuroUnvani}, {b.AzamiMukellef} mükellef, {b.DonemBitisUtc.ToLocalTime():d MMMM yyyy} tarihine kadar.");
            Degisti?.Invoke();
        }
        finally { yeniAnahtar?.Dispose(); }
    }

    // ── yenileme (açılışta en çok 5 günde bir) ──
    public static async Task<bool> Yenile(bool sessiz, CancellationToken iptal = default)
    {
        if (!Etkin || !Aktive) return false;
        try
        {
            // Renewal sends a signed request with an empty body; the device key and device id must
            // already be stored by a successful activation.
            using var yanit = await ImzaliGonder("/api/v1/yenileme", null, iptal);
            await HataVarsaFirlat(yanit, iptal);
            var y = (await yanit.Content.ReadFromJsonAsync<LisansYenileYaniti>(JsonSerializerOptions.Web, iptal))!;
            if (LisansDogrulayici.Dogrula(y.Lisans, SunucuAnahtari.Value, DateTimeOffset.UtcNow) is null)
                throw new EDefterHatasi("Sunucudan gelen lisans belgesi doğrulanamadı.");
            lock (Kilit) { Kayit.Lisans = y.Lisans; Kayit.SonYenilemeUtc = DateTimeOffset.UtcNow; Kayit.Kaydet(); }
            Degisti?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Eski belge bitiş tarihine kadar geçerli kalır
            Log.Hata("Lisans yenilenemedi", ex);
            // In silent mode the error is only logged and false is returned; otherwise the caller
            // receives the exception.
            if (!sessiz) throw;
            return false;
        }
    }

    // AÇILIŞ: belge geçersizse ya da son yenilemeden bu yana 5 günden fazla geçtiyse arka planda yenile.
    public static Task AcilistaYenile() =>
        !Etkin || !Aktive || (Belge is not null && Kayit.SonYenilemeUtc is { } s && DateTimeOffset.UtcNow - s <= TimeSpan.FromDays(5))
            ? Task.CompletedTask
            : Yenile(sessiz: true);

    // ── mükellef izni ──
    /// <param name="kimlik">Mükellefin kimlik numarası.</param>
    /// <param name="kisaAd">Mükellefin kısa adı.</param>
    public static async Task MukellefIzni(string kimlik, string? kisaAd, CancellationToken iptal = default)
    {
        // Without a configured server every client is allowed without asking.
        if (!Etkin) return;
        // The identity number goes out only as a salted HMAC code.
        var istek = new MukellefBildirimi(MukellefKodu(kimlik));
        using var yanit = await ImzaliGonder("/api/v1/mukellef", istek, iptal);
        await HataVarsaFirlat(yanit, iptal);
        var y = (await yanit.Content.ReadFromJsonAsync<MukellefBildirimYaniti>(JsonSerializerOptions.Web, iptal))!;
        // The usage count is saved before the approval is checked, so a refusal still updates the
        // count shown by DurumMetni.
        lock (Kilit) { Kayit.SonKullanilan = y.Kullanilan; Kayit.SayimLisansId = Belge?.LisansId; Kayit.Kaydet(); }
        Degisti?.Invoke();
        if (y.Sonuc == KotaSonucu.SinirDolu)
            throw new EDefterHatasi("Mükellef izni verilmedi: " + $"limit dolu ({y.Kullanilan}/{y.Azami}) — yatırım merkezinden yükseltin");
    }

    // ── telemetri ──
    static async Task TelemetriGonder()
    {
        try { using (await ImzaliGonder("/api/v1/telemetri", new TelemetriBildirimi(Surum, null, null, Array.Empty<string>()), default)) { } }
        catch (Exception ex) { Log.Detay($"Telemetri gönderilemedi: {ex.Message}"); } // sessiz — programı asla durdurmaz
    }

    // ══ alt yapı ═══════════════════════════════════════════════════════════

    static string Surum => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    static Uri Adres(string yol)
    {
        var k = new Uri(Profil.Aktif.Sunucu.Url.TrimEnd('/') + "/");
        // Plain http is accepted only for loopback addresses.
        if (k.Scheme != Uri.UriSchemeHttps && !k.IsLoopback)
            throw new EDefterHatasi("Lisans sunucusu adresi https:// ile başlamalı.");
        return new Uri(k, yol.TrimStart('/'));
    }

    /// <summary>İmzalı istek. govdeNesnesi null ise gövdesiz (yenileme).</summary>
    static async Task<HttpResponseMessage> ImzaliGonder(string yol, object? govdeNesnesi, CancellationToken iptal)
    {
        var k = Kayit;
        using var anahtar = k.AnahtarAl() ?? throw new EDefterHatasi("Cihaz anahtarı okunamadı; lisansı yeniden etkinleştirin.");
        // The body is serialized by its runtime type, so every property of the concrete record is
        // sent. A null object yields zero bytes, which are still signed.
        byte[] govde = govdeNesnesi is null ? [] : JsonSerializer.SerializeToUtf8Bytes(govdeNesnesi, govdeNesnesi.GetType(), JsonSerializerOptions.Web);
        var uri = Adres(yol);
        long zaman = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var istek = new HttpRequestMessage(HttpMethod.Post, uri)
        { Content = new ByteArrayContent(govde) };
        istek.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Relies on CihazId having been set by activation; if it is missing, .Value throws.
        istek.Headers.Add("X-EDK-Cihaz", k.CihazId!.Value.ToString());
        istek.Headers.Add("X-EDK-Zaman", zaman.ToString());
        // The signature covers method, path with query, Unix-seconds timestamp and the exact body
        // bytes, so these must match what is actually sent.
        istek.Headers.Add("X-EDK-Imza", IstekImzasi.Imzala(anahtar, "POST", uri.PathAndQuery, zaman, govde));
        return await Http.SendAsync(istek, iptal);
    }

    static async Task HataVarsaFirlat(HttpResponseMessage yanit, CancellationToken iptal)
    {
        if (yanit.IsSuccessStatusCode) return;
        ApiHatasi? h = null;
        // An error body that cannot be parsed is ignored, so the status code alone decides the
        // message.
        try { h = await yanit.Content.ReadFromJsonAsync<ApiHatasi>(JsonSerializerOptions.Web, iptal); } catch { }
        // HTTP 429 always gets the retry message. Otherwise a non-empty server message is used, or
        // for example "Lisans sunucusu hata verdi (500)." when the body is empty.
        throw new EDefterHatasi(yanit.StatusCode == System.Net.HttpStatusCode.TooManyRequests
            ? "Çok fazla deneme yapıldı. 10 dakika sonra tekrar deneyin."
            : h?.Mesaj is { Length: > 0 } m ? m : $"Lisans sunucusu hata verdi ({(int)yanit.StatusCode}).");
    }

    /// <summary>
    /// Only ASCII digits of the identity are hashed, so "123 456-78" and "12345678" give the same
    /// 64-character lowercase hex code; a missing salt means activation must be repeated.
    /// </summary>
    internal static string MukellefKodu(string kimlik) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(
            Kayit.TuzAl() ?? throw new EDefterHatasi("Lisans bilgileri eksik; lisansı yeniden etkinleştirin."),
            Encoding.UTF8.GetBytes(new string(kimlik.Where(char.IsAsciiDigit).ToArray()))));

    static string DonanimOzeti()
    {
        // Falls back to the machine name when the registry value is missing or not a string; the
        // chosen source is hashed with a fixed prefix and never sent raw.
        string kaynak = Microsoft.Win32.Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                        ?? Environment.MachineName;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("edk-donanim-v1:" + kaynak)));
    }

    // ── HTTP istemcisi (zaman aşımı 20 sn) ──
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // ── sunucu açık anahtarı — derlemeye gömülü ──
    static readonly Lazy<ECDsa> SunucuAnahtari = new(() =>
    {
        var derleme = Assembly.GetExecutingAssembly();
        // Backslashes are normalized before the resource name is compared, and a missing resource
        // throws on first use of the key.
        string ad = derleme.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == "lisans/lisans-acik.pem")
                    ?? throw new InvalidOperationException("Gömülü lisans açık anahtarı bulunamadı.");
        using var akim = derleme.GetManifestResourceStream(ad)!;
        var ec = EcDsa.Create(); ec.ImportFromPem(new StreamReader(akim).ReadToEnd().AsSpan()); return ec;
    });
}
