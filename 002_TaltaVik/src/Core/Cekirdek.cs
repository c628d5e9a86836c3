/*
 * Sets where signatures and timestamps come from, and how severe a log line is.
 */
namespace TaltaVik.Core;

/// <summary>
/// İmza kaynağı
/// </summary>
public enum ImzaKaynagi
{
    /// <summary>
    /// Windows Sertifika Deposu, varsayılan.
    /// </summary>
    WindowsSertifikaDeposu = 0,

    /// <summary>
    /// PKCS#11 token/kart.
    /// </summary>
    Pkcs11 = 1,
}

/// <summary>
/// Zero is GarbebexMerkezi, so an unset field of this type falls back to it.
/// </summary>
public enum ZamanDamgasiKaynagi
{
    /// <summary>
    /// Garbebex merkezi, varsayılan.
    /// </summary>
    GarbebexMerkezi = 0,
    /// <summary>
    /// Özel sunucu, kullanıcı tarafından belirlenen.
    /// </summary>
    OzelSunucu = 1,
}

/// <summary>
/// Values rise with severity from Detay 0 to Hata 4, so numeric order matches severity order.
/// </summary>
public enum LogSeviye
{
    Detay = 0,
    Bilgi = 1,
    Basari = 2,
    Uyari = 3,
    Hata = 4
}
