/*
 * Verifies a signed licence by decoding both base64url parts and checking the ECDSA SHA-256
 * signature over the raw document bytes. Only then does it parse the JSON and check the version
 * and validity window, and any failure yields null.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TaltaVik.Sunucu.Sozlesme;

public static class LisansDogrulayici
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static LisansBelgesi? Dogrula(ImzaliLisans imzali, ECDsa sunucuAcikAnahtari,
        DateTimeOffset simdiUtc)
    {
        byte[] b, imza;
        try { b = Base64Url.Coz(imzali.Belge); imza = Base64Url.Coz(imzali.Imza); }
        catch (FormatException) { return null; }

        if (!sunucuAcikAnahtari.VerifyData(b, imza, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return null;

        LisansBelgesi? belge;
        try { belge = JsonSerializer.Deserialize<LisansBelgesi>(b, Json); }
        catch (JsonException) { return null; }

        if (belge is null || belge.Surum != LisansBelgesi.GuncelSurum) return null;
        // A VerilisUtc of 12:00 is accepted from 11:55 on, and any time after GecerlilikSonuUtc is
        // rejected.
        if (simdiUtc < belge.VerilisUtc.AddMinutes(-5) || simdiUtc > belge.GecerlilikSonuUtc)
            return null;

        return belge;
    }

    public static byte[] Serilestir(LisansBelgesi b) =>
        JsonSerializer.SerializeToUtf8Bytes(b, Json);
}
