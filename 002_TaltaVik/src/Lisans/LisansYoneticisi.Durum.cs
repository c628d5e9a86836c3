/*
 * The activation state the other part of LisansYoneticisi reads.
 */
namespace TaltaVik.Lisans;

public static partial class LisansYoneticisi
{
    /// <summary>
    /// True once an activation has stored this device: Etkinlestir writes the device id and the
    /// licence together, and LisansKaydi.Sifirla clears both.
    /// </summary>
    static bool Aktive { get { var k = Kayit; return k.CihazId is not null && k.Lisans is not null; } }
}
