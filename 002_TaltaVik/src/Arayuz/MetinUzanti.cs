/*
 * String extension for display that cuts long text and marks the cut.
 */
namespace TaltaVik.Arayuz;

internal static class MetinUzanti
{
    /// <summary>
    /// For example, ("abcdef", 3) gives "abc…".
    /// </summary>
    public static string Truncate(this string s, int n) => s.Length <= n ? s : s[..n] + "…";
}
