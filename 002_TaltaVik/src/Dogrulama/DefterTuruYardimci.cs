/*
 * Reads the taxpayer id, period, ledger type and part number out of a ledger file name, returning
 * null when the name does not fit the pattern.
 */
using System.Text.RegularExpressions;

namespace TaltaVik.Dogrulama;

public static class DefterTuruYardimci
{
    private static readonly Regex DosyaAdiDeseni = new(
        @"^(GIB-)?(?<kimlik>\d{10,11})-(?<donem>\d{6})-(?<tur>YB|KB|EB|DR|Y|K|E)-(?<parca>\d{6})",
        RegexOptions.Compiled);

    public static DefterTuru?
        DosyaAdindan(string ad) =>
        DosyaAdiDeseni.Match(Path.GetFileName(ad)) is { Success: true } m
            ? Enum.Parse<DefterTuru>(m.Groups["tur"].Value)
            : null;

    /// <summary>
    /// Directories are dropped first, and the pattern is not anchored at the end, so
    /// "GIB-1234567890-202401-YB-000001.zip" gives ("1234567890", 202401, YB, "000001").
    /// </summary>
    public static
(string Kimlik, int Donem, DefterTuru Tur, string Parca)? Coz(string ad) =>
        DosyaAdiDeseni.Match(Path.GetFileName(ad)) is { Success: true } m
            ? (m.Groups["kimlik"].Value, int.Parse(m.Groups["donem"].Value),
                Enum.Parse<DefterTuru>(m.Groups["tur"].Value), m.Groups["parca"].Value)
            : null;
}
