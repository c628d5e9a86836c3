/*
 * A record with value equality whose two flags each match one Kod.
 */
namespace TaltaVik.Gib;

public record GibDurum(int Kod, string Aciklama, string? PaketKimligi = null)
{
    public bool Islendi => Kod == 0;
    /// <summary>
    /// Any other code leaves both flags false.
    /// </summary>
    public bool Isleniyor => Kod == -2;

    public override string ToString() => $"[{Kod}] {Aciklama}";
}
