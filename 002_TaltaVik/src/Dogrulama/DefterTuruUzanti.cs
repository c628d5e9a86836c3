/*
 * Extension methods on DefterTuru that give each ledger type a display name, tell whether it is a
 * berat type (YB, KB, EB), and pick the Schematron file that checks it.
 */
namespace TaltaVik.Dogrulama;

public static class DefterTuruUzanti
{
    public static string Ad(this DefterTuru t) => t switch
    {
        DefterTuru.Y => "Yevmiye",
        DefterTuru.K => "Kebir",
        DefterTuru.YB => "Yevmiye Beratı",
        DefterTuru.KB => "Kebir Beratı",
        DefterTuru.DR => "Defter Raporu",
        DefterTuru.E => "Envanter",
        DefterTuru.EB => "Envanter Beratı",
        _ => t.ToString()
    };

    public static bool BeratMi(this DefterTuru t) =>
        t is DefterTuru.YB or DefterTuru.KB or DefterTuru.EB;

    /// <summary>
    /// YB and KB share one Schematron file while EB has its own; an unlisted value throws here,
    /// whereas Ad falls back to the enum name.
    /// </summary>
    public static string SchematronDosyasi(this DefterTuru t) => t switch
    {
        DefterTuru.Y => "edefter_yevmiye.sch",
        DefterTuru.K => "edefter_kebir.sch",
        DefterTuru.YB or DefterTuru.KB => "edefter_berat.sch",
        DefterTuru.DR => "edefter_rapor.sch",
        DefterTuru.E => "envanter_defter.sch",
        DefterTuru.EB => "envanter_berat.sch",
        _ => throw new ArgumentOutOfRangeException()
    };
}
