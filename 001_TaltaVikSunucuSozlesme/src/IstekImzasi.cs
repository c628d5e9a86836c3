/*
 * Builds the exact bytes a request is signed over and signs them with the device's ECDsa key, so a
 * verifier must rebuild the same bytes from method, path with query, timestamp and body.
 */
using System.Security.Cryptography;
using System.Text;

namespace TaltaVik.Sunucu.Sozlesme;

public static class IstekImzasi
{
    public const string CihazBasligi = "X-EDK-Cihaz";
    public const string ZamanBasligi = "X-EDK-Zaman";
    public const string ImzaBasligi = "X-EDK-Imza";

    public static byte[] ImzalanacakMetin(string yontem, string yolVeSorgu, long zamanUnixSaniye, ReadOnlySpan<byte> govde)
    {
        // Hashing the body first keeps the signed text short, and an empty body still yields a
        // fixed 64-character hex digest.
        var govdeOzeti = Convert.ToHexStringLower(SHA256.HashData(govde));
        // Upper-casing the method makes "post" and "POST" sign alike, and field order must match
        // on both sides.
        return Encoding.UTF8.GetBytes($"{yontem.ToUpperInvariant()}\n{yolVeSorgu}\n{zamanUnixSaniye}\n{govdeOzeti}");
    }

    public static string Imzala(ECDsa cihazOzelAnahtari, string yontem, string yolVeSorgu, long zamanUnixSaniye, ReadOnlySpan<byte> govde)
    {
        var imza = cihazOzelAnahtari.SignData(
            ImzalanacakMetin(yontem, yolVeSorgu, zamanUnixSaniye, govde),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Base64Url.Kodla(imza);
    }

    /// <summary>
    /// Nothing in this class applies this limit.
    /// </summary>
    public static readonly TimeSpan AzamiSaatFarki = TimeSpan.FromMinutes(5);
}
