/*
 * Plain records for the activation request and reply, license renewal, taxpayer notification with
 * its quota reply, and API errors, holding data only with no checks.
 */
namespace TaltaVik.Sunucu.Sozlesme;

public sealed record AktivasyonIstegi(
    string AktivasyonKodu,
    string CihazAdi,
    string CihazAcikAnahtari,
    string DonanimOzeti,
    string UygulamaSurumu);

public sealed record AktivasyonYaniti(
    Guid CihazId,
    ImzaliLisans Lisans,
    string MukellefTuzu);

public sealed record LisansYenileYaniti(ImzaliLisans Lisans);

public sealed record MukellefBildirimi(string MukellefKodu);

/// <summary>
/// SiniraYakin comes with the reply as its own flag and is not derived here from Kullanilan and
/// Azami.
/// </summary>
public sealed record MukellefBildirimYaniti(
    KotaSonucu Sonuc,
    int Kullanilan,
    int Azami,
    bool SiniraYakin);

public sealed record ApiHatasi(string Kod, string Mesaj);
