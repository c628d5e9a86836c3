/*
 * Exists for net48/Mono: the net462 build of System.Security.Cryptography.Pkcs has no RFC 3161
 * types. These carry the members the program calls and let BouncyCastle's TSP code do the work.
 */
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using System.Security.Cryptography.X509Certificates;

namespace System.Security.Cryptography.Pkcs;

internal sealed class Rfc3161TimestampRequest
{
    private readonly TimeStampRequest _istek;
    private Rfc3161TimestampRequest(TimeStampRequest istek) => _istek = istek;

    public static Rfc3161TimestampRequest CreateFromHash(ReadOnlyMemory<byte> hash, HashAlgorithmName hashAlgorithm, bool requestSignerCertificates = false)
    {
        var uretici = new TimeStampRequestGenerator();
        uretici.SetCertReq(requestSignerCertificates);
        var oid = CryptoConfig.MapNameToOID(hashAlgorithm.Name) ?? throw new CryptographicException("Bilinmeyen özet: " + hashAlgorithm.Name);
        var nonce = new byte[8];
        using (var rnd = RandomNumberGenerator.Create()) rnd.GetBytes(nonce);
        return new(uretici.Generate(oid, hash.ToArray(), new Org.BouncyCastle.Math.BigInteger(1, nonce)));
    }

    public byte[] Encode() => _istek.GetEncoded();

    /// <summary>Throws CryptographicException when the reply is refused or does not answer this request.</summary>
    public Rfc3161TimestampToken ProcessResponse(ReadOnlyMemory<byte> responseBytes, out int bytesConsumed)
    {
        try
        {
            var yanit = new TimeStampResponse(responseBytes.ToArray());
            yanit.Validate(_istek);
            bytesConsumed = responseBytes.Length;
            return new Rfc3161TimestampToken(yanit.TimeStampToken ?? throw new CryptographicException("Zaman damgası yanıtında belirteç yok: " + yanit.GetStatusString()));
        }
        catch (Exception e) when (e is TspException or IOException or ArgumentException or InvalidCastException)
        {
            throw new CryptographicException(e.Message, e);
        }
    }
}

internal sealed class Rfc3161TimestampToken
{
    private readonly TimeStampToken _belirtec;
    internal Rfc3161TimestampToken(TimeStampToken belirtec) => _belirtec = belirtec;

    public Rfc3161TimestampTokenInfo TokenInfo => new(_belirtec.TimeStampInfo);

    /// <summary>The token's CMS SignedData; Encode gives its DER bytes.</summary>
    public CmsVerisi AsSignedCms() => new(_belirtec.GetEncoded());

    internal sealed class CmsVerisi(byte[] der) { public byte[] Encode() => der; }

    /// <summary>
    /// True when the token's imprint is this hash and the token is signed by its own certificate: the
    /// one its ESSCertID names, with the critical id-kp-timeStamping usage and valid at the stamp's time.
    /// </summary>
    public bool VerifySignatureForHash(ReadOnlySpan<byte> hash, HashAlgorithmName hashAlgorithmId, out X509Certificate2? signerCertificate)
    {
        signerCertificate = null;
        var bilgi = _belirtec.TimeStampInfo;
        if (bilgi.MessageImprintAlgOid != CryptoConfig.MapNameToOID(hashAlgorithmId.Name) || !hash.SequenceEqual(bilgi.GetMessageImprintDigest()))
            return false;
        foreach (var sertifika in _belirtec.GetCertificates().EnumerateMatches(_belirtec.SignerID))
        {
            try { _belirtec.Validate(sertifika); }
            catch (TspException) { continue; }
            signerCertificate = new X509Certificate2(sertifika.GetEncoded());
            return true;
        }
        return false;
    }

    public static bool TryDecode(ReadOnlyMemory<byte> encodedBytes, out Rfc3161TimestampToken? token, out int bytesConsumed)
    {
        try
        {
            token = new(new TimeStampToken(new CmsSignedData(encodedBytes.ToArray())));
            bytesConsumed = encodedBytes.Length;
            return true;
        }
        catch (Exception e) when (e is TspException or CmsException or IOException or ArgumentException or InvalidCastException)
        {
            token = null; bytesConsumed = 0;
            return false;
        }
    }
}

internal sealed class Rfc3161TimestampTokenInfo(TimeStampTokenInfo bilgi)
{
    public DateTimeOffset Timestamp => new(DateTime.SpecifyKind(bilgi.GenTime, DateTimeKind.Utc));
    public ReadOnlyMemory<byte> GetMessageHash() => bilgi.GetMessageImprintDigest();
}
