/*
 * Exists for net48/Mono: Mono's ECDsa.Create() and X509Certificate2.GetECDsaPublicKey()/
 * GetECDsaPrivateKey() throw NotImplementedException (the latter even for RSA certificates),
 * GetRSAPublicKey() throws for an EC certificate, and
 * net48 lacks the PKCS#8/SubjectPublicKeyInfo/PEM members of ECDsa. This ECDsa does the curve
 * arithmetic with BouncyCastle; call sites write EcDsa.Create where they wrote ECDsa.Create.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using BcBigInteger = Org.BouncyCastle.Math.BigInteger;

namespace TaltaVik;

/// <summary>
/// Holds a BouncyCastle public key and an optional private key. Keys are loaded only through Yukle,
/// with domain parameters built by Alan, so the curve is always a named one.
/// </summary>
public sealed class EcDsa : ECDsa
{
    private ECPublicKeyParameters? _acik;
    private ECPrivateKeyParameters? _ozel;

    /// <summary>
    /// The constructor is private, so instances come from Create or BcAnahtarindan.
    /// </summary>
    private EcDsa() => LegalKeySizesValue = [new KeySizes(256, 521, 1)];

    /// <summary>
    /// Returns an instance with no key: AcikParametre throws until GenerateKey, ImportParameters or
    /// one of the import extensions loads one.
    /// </summary>
    public static new EcDsa Create() => new();

    public static new EcDsa Create(ECCurve egri)
    {
        var ec = new EcDsa();
        ec.GenerateKey(egri);
        return ec;
    }

    internal ECPrivateKeyParameters? OzelParametre => _ozel;
    internal ECPublicKeyParameters AcikParametre => _acik ?? throw new CryptographicException("Anahtar yok.");

    private void Yukle(ECPublicKeyParameters acik, ECPrivateKeyParameters? ozel)
    {
        _acik = acik; _ozel = ozel;
        // KeySize follows the curve's field size in bits, e.g. 256 for P-256 and 521 for P-521.
        KeySizeValue = acik.Parameters.Curve.FieldSize;
    }

    private static ECNamedDomainParameters Alan(ECCurve egri)
    {
        // The OID value is used when present. Only when it is empty is the friendly name mapped,
        // and any other name, null included, throws.
        var oid = egri.Oid?.Value;
        if (string.IsNullOrEmpty(oid))
            oid = egri.Oid?.FriendlyName switch
            {
                "nistP256" or "ECDSA_P256" => "1.2.840.10045.3.1.7",
                "nistP384" or "ECDSA_P384" => "1.3.132.0.34",
                "nistP521" or "ECDSA_P521" => "1.3.132.0.35",
                var ad => throw new CryptographicException("Desteklenmeyen eğri: " + ad),
            };
        return Alan(new DerObjectIdentifier(oid));
    }

    private static ECNamedDomainParameters Alan(DerObjectIdentifier oid) =>
        new(oid, ECNamedCurveTable.GetByOid(oid) ?? throw new CryptographicException("Desteklenmeyen eğri: " + oid.Id));

    public override void GenerateKey(ECCurve curve)
    {
        var uretici = new ECKeyPairGenerator();
        uretici.Init(new ECKeyGenerationParameters(Alan(curve), new SecureRandom()));
        var cift = uretici.GenerateKeyPair();
        Yukle((ECPublicKeyParameters)cift.Public, (ECPrivateKeyParameters)cift.Private);
    }

    /// <summary>
    /// Bytes per coordinate or scalar, rounded up: (256 + 7) / 8 = 32 for P-256, and (521 + 7) / 8
    /// = 66 for P-521.
    /// </summary>
    private int ParcaUzunlugu => (AcikParametre.Parameters.Curve.FieldSize + 7) / 8;

    public override ECParameters ExportParameters(bool includePrivateParameters)
    {
        var q = AcikParametre.Q.Normalize();
        var oid = ((ECNamedDomainParameters)AcikParametre.Parameters).Name.Id;
        // Every value is left-padded to ParcaUzunlugu because ToByteArrayUnsigned drops leading
        // zeros; a P-256 X with 31 significant bytes gets one zero byte in front.
        return new ECParameters
        {
            Curve = ECCurve.CreateFromValue(oid),
            Q = new ECPoint { X = q.AffineXCoord.ToBigInteger().ToByteArrayUnsigned().Doldur(ParcaUzunlugu), Y = q.AffineYCoord.ToBigInteger().ToByteArrayUnsigned().Doldur(ParcaUzunlugu) },
            D = includePrivateParameters
                ? (_ozel ?? throw new CryptographicException("Özel anahtar yok.")).D.ToByteArrayUnsigned().Doldur(ParcaUzunlugu)
                : null,
        };
    }

    public override void ImportParameters(ECParameters p)
    {
        var alan = Alan(p.Curve);
        // Sign 1 makes BouncyCastle read each array as an unsigned big-endian number; D, when
        // present, becomes the private key on the same curve.
        var nokta = alan.Curve.CreatePoint(new BcBigInteger(1, p.Q.X), new BcBigInteger(1, p.Q.Y));
        Yukle(new ECPublicKeyParameters(nokta, alan), p.D is null ? null : new ECPrivateKeyParameters(new BcBigInteger(1, p.D), alan));
    }

    /// <summary>IEEE P1363 (r||s), as ECDsa.SignHash gives on .NET.</summary>
    public override byte[] SignHash(byte[] hash)
    {
        // The nonce k is derived deterministically by HMacDsaKCalculator over SHA-256, whatever
        // hash produced the input.
        var imzaci = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        imzaci.Init(true, _ozel ?? throw new CryptographicException("Özel anahtar yok."));
        var rs = imzaci.GenerateSignature(hash);
        // r and s are each padded and then concatenated, so a P-256 signature is always 64 bytes.
        return [.. rs[0].ToByteArrayUnsigned().Doldur(ParcaUzunlugu), .. rs[1].ToByteArrayUnsigned().Doldur(ParcaUzunlugu)];
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        // A signature of any length other than 2 × ParcaUzunlugu (anything but 64 bytes on P-256)
        // returns false without throwing; the first half is r and the second is s.
        if (signature.Length != 2 * ParcaUzunlugu) return false;
        var dogrulayici = new ECDsaSigner();
        dogrulayici.Init(false, AcikParametre);
        return dogrulayici.VerifySignature(hash,
            new BcBigInteger(1, signature, 0, ParcaUzunlugu), new BcBigInteger(1, signature, ParcaUzunlugu, ParcaUzunlugu));
    }

    internal static EcDsa BcAnahtarindan(Org.BouncyCastle.Crypto.AsymmetricKeyParameter anahtar)
    {
        // The public point is recomputed as G multiplied by d, because ECPrivateKeyParameters
        // carries only the scalar.
        if (anahtar is ECPrivateKeyParameters ozel)
        {
            // PublicKeyParamSet is null when the curve was given by explicit parameters instead of
            // a name, and that case throws.
            var alan = Alan(ozel.PublicKeyParamSet ?? throw new CryptographicException("Adlandırılmış eğri gerekli."));
            var ec = new EcDsa();
            ec.Yukle(new ECPublicKeyParameters(alan.G.Multiply(ozel.D).Normalize(), alan), new ECPrivateKeyParameters(ozel.D, alan));
            return ec;
        }
        if (anahtar is ECPublicKeyParameters acik)
        {
            var alan = Alan(acik.PublicKeyParamSet ?? throw new CryptographicException("Adlandırılmış eğri gerekli."));
            var ec = new EcDsa();
            ec.Yukle(new ECPublicKeyParameters(acik.Q, alan), null);
            return ec;
        }
        throw new CryptographicException("EC anahtarı değil.");
    }
}

internal static class EcDsaUyumu
{
    /// <summary>
    /// An array at least uzunluk long comes back unchanged; a 30-byte array padded to 32 gets two
    /// zero bytes in front.
    /// </summary>
    internal static byte[] Doldur(this byte[] b, int uzunluk) =>
        b.Length >= uzunluk ? b : [.. new byte[uzunluk - b.Length], .. b];

    private static EcDsa Bc(ECDsa ec)
    {
        // Any other ECDsa is copied into a new EcDsa through its exported parameters, private part
        // included.
        if (ec is EcDsa bc) return bc;
        var kopya = EcDsa.Create();
        kopya.ImportParameters(ec.ExportParameters(true));
        return kopya;
    }

    /// <summary>
    /// The private scalar is exported only when kaynak has one, so importing a public key leaves
    /// the target public-only.
    /// </summary>
    private static void Aktar(ECDsa hedef, EcDsa kaynak) =>
        hedef.ImportParameters(kaynak.ExportParameters(kaynak.OzelParametre is not null));

    extension(ECDsa ec)
    {
        public byte[] ExportSubjectPublicKeyInfo() =>
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Bc(ec).AcikParametre).GetDerEncoded();

        public byte[] ExportPkcs8PrivateKey() =>
            PrivateKeyInfoFactory.CreatePrivateKeyInfo(Bc(ec).OzelParametre ?? throw new CryptographicException("Özel anahtar yok.")).GetDerEncoded();

        public void ImportPkcs8PrivateKey(byte[] veri, out int okunan)
        {
            // okunan reports the whole array length rather than the bytes the parser consumed.
            Aktar(ec, EcDsa.BcAnahtarindan(PrivateKeyFactory.CreateKey(veri)));
            okunan = veri.Length;
        }

        /// <summary>PUBLIC KEY (SubjectPublicKeyInfo) or PRIVATE KEY (PKCS#8) PEM.</summary>
        public void ImportFromPem(ReadOnlySpan<char> pem)
        {
            var metin = pem.ToString();
            // The label lies between "-----BEGIN " (11 characters) and the next "-----". For
            // "-----BEGIN PUBLIC KEY-----" it is "PUBLIC KEY", and only the first block is read.
            var bas = metin.IndexOf("-----BEGIN ", StringComparison.Ordinal);
            if (bas < 0) throw new ArgumentException("PEM bulunamadı.");
            var etiketSonu = metin.IndexOf("-----", bas + 11, StringComparison.Ordinal);
            var etiket = metin.Substring(bas + 11, etiketSonu - bas - 11);
            var son = metin.IndexOf("-----END " + etiket + "-----", etiketSonu, StringComparison.Ordinal);
            if (son < 0) throw new ArgumentException("PEM bitişi bulunamadı.");
            // The body runs from just after the label's closing dashes to the matching END line;
            // Convert.FromBase64String skips the line breaks in it.
            var der = Convert.FromBase64String(metin.Substring(etiketSonu + 5, son - etiketSonu - 5));
            Aktar(ec, EcDsa.BcAnahtarindan(etiket switch
            {
                "PUBLIC KEY" => PublicKeyFactory.CreateKey(der),
                "PRIVATE KEY" => PrivateKeyFactory.CreateKey(der),
                _ => throw new ArgumentException("Desteklenmeyen PEM: " + etiket),
            }));
        }
    }

    /// <summary>
    /// GetECDsaPublicKey checks the key algorithm against the EC public key OID and rebuilds the
    /// key from the certificate's DER. GetECDsaPrivateKey always returns null. GetRSAPublicKey
    /// calls the library's RSACertificateExtensions method only after its own OID check.
    /// </summary>
    extension(X509Certificate2 sertifika)
    {
        /// <summary>Null for a key that is not EC, as on Windows.</summary>
        public ECDsa? GetECDsaPublicKey() =>
            sertifika.GetKeyAlgorithm() != "1.2.840.10045.2.1" ? null
                : EcDsa.BcAnahtarindan(new X509CertificateParser().ReadCertificate(sertifika.RawData).GetPublicKey());

        /// <summary>
        /// Null for a key that is not EC; Mono keeps no EC private key with a certificate, so an EC
        /// certificate's key is not reachable here either.
        /// </summary>
        public ECDsa? GetECDsaPrivateKey() => null;

        /// <summary>Null for a key that is not RSA, as on Windows (Mono throws for an EC key).</summary>
        public RSA? GetRSAPublicKey() =>
            sertifika.GetKeyAlgorithm() != "1.2.840.113549.1.1.1" ? null : RSACertificateExtensions.GetRSAPublicKey(sertifika);
    }
}
