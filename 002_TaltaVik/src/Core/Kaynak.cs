/*
 * Opens schema and rule resources by relative path. A file under the kurallar folder beside the
 * executable is preferred, with an embedded manifest resource as the fallback. Embedded names are
 * indexed once, when the type loads, by their normalised form, so lookups ignore case and slash
 * direction.
 */
using System.Reflection;

namespace TaltaVik.Core;

/// <summary>
/// Schema ve Schematron kaynaklari.
/// Calisma kopyasi kurallar/, gomulu kaynaga baskin gelir - kural guncellemesi geldiginde program degismez.
/// </summary>
public static class Kaynak
{
    private static readonly Dictionary<string, string> Adlar =
        Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .ToDictionary(n => Normalize(n), n => n, StringComparer.OrdinalIgnoreCase);

    public static string DisKlasor => Path.Combine(AppContext.BaseDirectory, "kurallar");

    private static string Normalize(string yol) => yol.Replace('\\', '/').TrimStart('/');

    public static bool Var(string yol) =>
        File.Exists(Path.Combine(DisKlasor, yol)) || Adlar.ContainsKey(Normalize(yol));

    public static Stream Ac(string yol)
    {
        var disYol = Path.Combine(DisKlasor, yol);
        // A disk copy always wins over an embedded resource with the same path.
        if (File.Exists(disYol)) return File.OpenRead(disYol);

        if (Adlar.TryGetValue(Normalize(yol), out var ad))
            return Assembly.GetExecutingAssembly().GetManifestResourceStream(ad)!;

        // Thrown when neither source has the path, so callers that may lack a resource should
        // check Var first.
        throw new FileNotFoundException("Kaynak bulunamadı: " + yol);
    }

    public static string Metin(string yol)
    {
        using var dosya = Ac(yol);
        using var okuyucu = new StreamReader(dosya, System.Text.Encoding.UTF8);
        return okuyucu.ReadToEnd();
    }

    /// <summary>Gomulu kaynaklardan adi verilen onekle baslayanlari listeler.</summary>
    public static IEnumerable<string> Listele(string onEk) => Adlar.Keys.Where(k => k.StartsWith(onEk, StringComparison.OrdinalIgnoreCase));
}
