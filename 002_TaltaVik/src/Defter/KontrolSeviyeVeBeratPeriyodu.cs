/*
 * Defines how severe a check result is, rising from Bilgi 0 to Engel 2, and the submission period.
 */
using System.Xml.Serialization;

namespace TaltaVik.Defter;

/// <summary>
/// Kontrol seviyesi.
/// </summary>
public enum KontrolSeviye
{
    /// <summary>
    /// Bilgi: bilgilendirme amaçlı kontroller.
    /// </summary>
    Bilgi = 0,

    /// <summary>
    /// Uyari: uyarı kontrolleri.
    /// </summary>
    Uyari = 1,

    /// <summary>
    /// Engel: engelleyici kontroller.
    /// </summary>
    Engel = 2
}

/// <summary>
/// Members have no explicit values, so Aylik is 0 and is the default for an unset field.
/// </summary>
public enum BeratPeriyodu
{
    Aylik,
    UcAylik
}
