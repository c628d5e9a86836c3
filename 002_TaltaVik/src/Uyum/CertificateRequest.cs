/*
 * Exists for net48/Mono: Mono's CertificateRequest throws PlatformNotSupportedException. This one
 * builds the self-signed certificate with BouncyCastle, with the members TestImzaci calls; the
 * subject is encoded by X500DistinguishedName as on .NET.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace TaltaVik;

public sealed class CertificateRequest
{
    /// <summary>
    /// _ad serves as both issuer and subject because the certificate is self-signed; _ozel signs,
    /// and _acik is written into the certificate.
    /// </summary>
    private readonly X509Name _ad;
    private readonly AsymmetricKeyParameter _ozel, _acik;
    private readonly string _algoritma;

    public Collection<System.Security.Cryptography.X509Certificates.X509Extension> CertificateExtensions { get; } = new();

    public CertificateRequest(string subjectName, ECDsa key, HashAlgorithmName hashAlgorithm)
    {
        _ad = Ad(subjectName);
        // Only an EcDsa is accepted because its BouncyCastle parameters are read directly. Any
        // other ECDsa throws, and so does an EcDsa holding only a public key.
        var ec = key as EcDsa ?? throw new CryptographicException("EcDsa.Create ile üretilmiş anahtar gerekli.");
        _ozel = ec.OzelParametre ?? throw new CryptographicException("Özel anahtar yok.");
        _acik = ec.AcikParametre;
        // Forms a BouncyCastle signature name such as SHA256WITHECDSA for Asn1SignatureFactory.
        _algoritma = hashAlgorithm.Name + "WITHECDSA";
    }

    public CertificateRequest(string subjectName, RSA key, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        _ad = Ad(subjectName);
        var cift = DotNetUtilities.GetRsaKeyPair(key);
        (_ozel, _acik) = (cift.Private, cift.Public);
        _algoritma = hashAlgorithm.Name + "WITHRSA";
    }

    /// <summary>
    /// X500DistinguishedName parses and encodes the subject string, and its DER is re-read as an
    /// X509Name, so the name bytes match what .NET would write.
    /// </summary>
    private static X509Name Ad(string ad) => X509Name.GetInstance(Asn1Object.FromByteArray(new X500DistinguishedName(ad).RawData));

    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var uretici = new X509V3CertificateGenerator();
        // A 64-bit random value with bit 63 forced on, so the serial is always exactly 64 bits
        // long and never zero.
        uretici.SetSerialNumber(new BigInteger(64, new SecureRandom()).SetBit(63));
        uretici.SetIssuerDN(_ad);
        uretici.SetSubjectDN(_ad);
        uretici.SetNotBefore(notBefore.UtcDateTime);
        uretici.SetNotAfter(notAfter.UtcDateTime);
        uretici.SetPublicKey(_acik);
        // Each extension is copied by its OID, its critical flag and its raw DER value.
        foreach (var u in CertificateExtensions)
            uretici.AddExtension(new DerObjectIdentifier(u.Oid!.Value), u.Critical, Asn1Object.FromByteArray(u.RawData));
        var sertifika = uretici.Generate(new Asn1SignatureFactory(_algoritma, _ozel));
        // The certificate is reloaded from its encoded bytes, so the returned X509Certificate2
        // carries no private key.
        return new X509Certificate2(sertifika.GetEncoded());
    }
}
