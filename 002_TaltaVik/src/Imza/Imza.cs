/*
 * Defines signing through an interface whose implementation takes a precomputed digest and returns
 * the raw signature. Helpers filter and rank certificates and wrap digests in a DigestInfo header.
 * They also check every signature against the certificate's public key. WindowsImzaci signs with
 * the private key of a certificate from the current user's store and verifies each result before
 * returning it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TaltaVik.Core;

namespace TaltaVik.Imza;

/// <summary>İmza yöntemi — Windows sertifikası (sürücüsüz) veya akıllı kart PKCS#11 (sürücü gerekir).</summary>
public interface IImzaci : IDisposable
{
    X509Certificate2 Sertifika { get; }

    /// <summary>Özeti özel anahtarla imzala ve imzayı döndür.</summary>
    byte[] OzetImzala(byte[] ozet, HashAlgorithmName algoritma);
}

/// <summary>Sertifika yardımcıları.</summary>
public static class SertifikaYardimci
{
    public static bool ImzayaUygun(X509Certificate2 c, out string neden)
    {
        neden = "";
        // Validity is checked against local time; NotBefore and NotAfter are also in local time.
        if (DateTime.Now < c.NotBefore || DateTime.Now > c.NotAfter) { neden = "süresi geçersiz"; return false; }
        var ku = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        // A certificate with no key-usage extension is accepted, and either NonRepudiation or
        // DigitalSignature is enough.
        if (ku is not null && !ku.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation)
                           && !ku.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature)) { neden = "imza amaçlı değil"; return false; }
        return true;
    }

    /// <summary>Anahtar kullanımında inkâr edilemezlik (NonRepudiation) var mı — nitelikli e-imza göstergesi.</summary>
    public static bool NitelikliMi(X509Certificate2 c)
    {
        var ku = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        return ku is not null && ku.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
    }

    public static string Gorunen(X509Certificate2 c) =>
        $"{c.GetNameInfo(X509NameType.SimpleName, false)} — {c.GetNameInfo(X509NameType.SimpleName, true)} (son: {c.NotAfter:dd.MM.yyyy})";

    public static int EcParcaUzunlugu(X509Certificate2 c)
    {
        using var ec = c.GetECDsaPublicKey()!;
        // Gives bytes per coordinate, rounded up: 32 for a 256-bit key and 66 for a 521-bit key. A
        // fixed-field signature is twice this length.
        return (ec.KeySize + 7) / 8;
    }

    /// <summary>SHA-256/384/512 özetini PKCS#1 DigestInfo (DER) yapısına sarar.</summary>
    public static byte[] DigestInfo(byte[] ozet, HashAlgorithmName alg)
    {
        byte[] baslik = alg.Name switch
        {
            "SHA256" => [0x30,0x31,0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x02,0x01,0x05,0x00,0x04,0x20],
            "SHA384" => [0x30,0x41,0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x02,0x02,0x05,0x00,0x04,0x30],
            "SHA512" => [0x30,0x51,0x30,0x0d,0x06,0x09,0x60,0x86,0x48,0x01,0x65,0x03,0x04,0x02,0x03,0x05,0x00,0x04,0x40],
            _ => throw new NotSupportedException(alg.Name)
        };
        // The result is header plus digest, for example 19 + 32 = 51 bytes for SHA-256; any other
        // algorithm throws before this point.
        var dst = new byte[baslik.Length + ozet.Length];
        baslik.CopyTo(dst, 0); ozet.CopyTo(dst, baslik.Length);
        return dst;
    }

    // ── üretilen imzayı sertifikanın açık anahtarıyla doğrula ──
    public static void ImzayiKontrolEt(X509Certificate2 c, byte[] ozet, byte[] imza, HashAlgorithmName alg)
    {
        bool tamam;
        using var rsa  = c.GetRSAPublicKey();
        // RSA is tried first with PKCS#1 padding; otherwise an EC key is assumed, and a signature
        // in fixed-field concatenation format is expected.
        if (rsa is not null) tamam = rsa.VerifyHash(ozet, imza, alg, RSASignaturePadding.Pkcs1);
        else { using var ec = c.GetECDsaPublicKey()!;
               tamam = ec.VerifyHash(ozet, imza, DSASignatureFormat.IeeeP1363FixedFieldConcatenation); }
        if (!tamam) throw new EDefterHatasi("Kartın ürettiği imza sertifikayla doğrulanamadı. Yanlış sertifika/anahtar eşleşmesi olabilir.");
    }
}

/// <summary>Windows sertifika deposundaki sertifikanın özel anahtarıyla imzalayan imzacı.</summary>
public sealed class WindowsImzaci : IImzaci
{
    public WindowsImzaci(X509Certificate2 sertifika) => Sertifika = sertifika;
    public X509Certificate2 Sertifika { get; }

    // ── kişisel sertifika deposu — özel anahtarlı ve imzaya uygun sertifikalar ──
    public static List<X509Certificate2> Sertifikalar()
    {
        // Only the current user's personal store is read. Certificates without a private key, or
        // failing ImzayaUygun, are dropped. Those with NonRepudiation come first, then the latest
        // expiry.
        using var magaza = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        magaza.Open(OpenFlags.ReadOnly);
        return magaza.Certificates.Cast<X509Certificate2>()
            .Where(c => c.HasPrivateKey && SertifikaYardimci.ImzayaUygun(c, out _))
            .OrderByDescending(SertifikaYardimci.NitelikliMi)
            .ThenByDescending(c => c.NotAfter)
            .ToList();
    }

    public byte[] OzetImzala(byte[] ozet, HashAlgorithmName alg)
    {
        byte[] imza;
        using var rsa  = Sertifika.GetRSAPrivateKey();
        // An RSA key signs with PKCS#1 padding using alg. An EC key ignores alg and returns
        // fixed-field r||s, the same format ImzayiKontrolEt expects.
        if (rsa is not null) imza = rsa.SignHash(ozet, alg, RSASignaturePadding.Pkcs1);
        else { using var ec = Sertifika.GetECDsaPrivateKey() ?? throw new EDefterHatasi("Sertifikanın özel anahtarına erişilemedi.");
               imza = ec.SignHash(ozet, DSASignatureFormat.IeeeP1363FixedFieldConcatenation); }
        SertifikaYardimci.ImzayiKontrolEt(Sertifika, ozet, imza, alg);
        return imza;
    }

    /// <summary>
    /// The certificate was passed in by the caller and is not disposed here.
    /// </summary>
    public void Dispose() { }
}
