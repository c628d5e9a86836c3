/*
 * Converts between bytes and unpadded base64url text.
 */
namespace TaltaVik.Sunucu.Sozlesme;

/// <summary>İmza zarfı base64url olarak taşınır.</summary>
public static class Base64Url
{
    public static string Kodla(ReadOnlySpan<byte> veri) =>
        Convert.ToBase64String(veri.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Coz(string metin)
    {
        var kalan = metin.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a length of 6 needs two '=' and a length of 7 needs one, while pad
        // 3 (remainder 1) is never valid base64.
        var pad = (4 - kalan.Length % 4) % 4;
        if (pad == 3) throw new FormatException("Geçersiz base64url.");
        return Convert.FromBase64String(kalan + new string('=', pad));
    }
}
