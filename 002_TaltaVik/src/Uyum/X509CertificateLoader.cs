/*
 * Exists for net48/Mono: the X509CertificateLoader of newer .NET (its net48 package calls
 * crypt32.dll, which Mono lacks). Loads a DER or PEM certificate through X509Certificate2.
 */
namespace System.Security.Cryptography.X509Certificates;

internal static class X509CertificateLoader
{
    public static X509Certificate2 LoadCertificate(byte[] data) => new(data);
}
