/*
 * Splits a multipart MIME body into parts by scanning the raw bytes for the boundary delimiter,
 * and returns each part's Content-ID with its body bytes.
 */
using System.Text;

namespace TaltaVik.Gib;

internal static class Mime
{
    public static List<Parca> Parcala(byte[] veri, string sinir)
    {
        var ayrac = Encoding.ASCII.GetBytes("--" + sinir);
        var parcalar = new List<Parca>();
        var bas = Bul(veri, ayrac, 0);
        while (bas >= 0)
        {
            var icerik = bas + ayrac.Length;
            // A delimiter followed by "--" is the closing one and ends the loop. Without a further
            // delimiter, the trailing bytes are not returned.
            if (icerik + 1 < veri.Length && veri[icerik] == '-' && veri[icerik + 1] == '-') break;
            var son = Bul(veri, ayrac, icerik);
            if (son < 0) break;

            var parca = veri.AsSpan()[icerik..son].ToArray();
            var bosluk = Bul(parca, "\r\n\r\n"u8.ToArray(), 0);
            // A part with no blank line between headers and body is skipped entirely.
            if (bosluk >= 0)
            {
                var baslik = Encoding.ASCII.GetString(parca, 0, bosluk);
                var govde = parca.AsSpan()[(bosluk + 4)..].ToArray();
                // Removes the CRLF that belongs to the next delimiter rather than to the body.
                if (govde.Length >= 2 && govde[^2] == '\r' && govde[^1] == '\n')
                    govde = govde.AsSpan()[..^2].ToArray();

                string? kimlik = null;
                // The last Content-ID header wins and its angle brackets are stripped, so
                // "Content-ID: <abc>" gives "abc".
                foreach (var satir in baslik.Split("\r\n"))
                    if (satir.StartsWith("Content-ID:", StringComparison.OrdinalIgnoreCase))
                        kimlik = satir[11..].Trim().Trim('<', '>');

                parcalar.Add(new Parca(kimlik, govde));
            }
            bas = son;
        }
        return parcalar;
    }

    /// <summary>
    /// Plain byte-by-byte search that returns the first match at or after bas, or -1.
    /// </summary>
    private static int Bul(byte[] veri, byte[] aranan, int bas)
    {
        for (var i = bas; i <= veri.Length - aranan.Length; i++)
        {
            var j = 0;
            while (j < aranan.Length && veri[i + j] == aranan[j]) j++;
            if (j == aranan.Length) return i;
        }
        return -1;
    }

    public record Parca(string? Kimlik, byte[] Govde);
}
