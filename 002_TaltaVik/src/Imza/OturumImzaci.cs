/*
 * Wraps another signer so that one PIN-opened card session serves every signature in a long
 * operation. Once a signing error other than EDefterHatasi occurs, or the test signature fails,
 * Kapat marks the wrapper as invalid and disposes the inner signer. Every later call then fails
 * until the caller builds a new session with a new PIN. Dispose does nothing; only Kapat closes
 * the card.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TaltaVik.Core;

namespace TaltaVik.Imza;

/// <summary>
/// Kart imza oturumu: uzun işlemlerde imza başına PIN sorulmasın diye PIN ile açılan
/// oturumu sarar ve oturum boyunca tüm imzalar buradan geçer. Kart çıkarılır/sorun olursa
/// oturum kapatılır (Gecersiz) ve kullanıcı yeniden PIN girip işlemi baştan başlatır.
/// </summary>
public sealed class OturumImzaci : IImzaci, IDisposable
{
    public OturumImzaci(IImzaci ic) => Ic = ic;

    public IImzaci Ic { get; }
    /// <summary>
    /// Once true it is never reset; the object cannot be reused after Kapat.
    /// </summary>
    public bool Gecersiz { get; private set; }
    public X509Certificate2 Sertifika => Ic.Sertifika;

    public byte[] OzetImzala(byte[] ozet, HashAlgorithmName algoritma)
    {
        if (Gecersiz) throw new EDefterHatasi("İmza oturumu kapandı; işlemi yeniden başlatın (PIN tekrar sorulacak).");
        try { return Ic.OzetImzala(ozet, algoritma); }
        catch (Exception e) when (e is not EDefterHatasi)
        {
            Kapat(); // kart yanıt vermiyor: oturumu kapat, çağıran işlemi yeniden başlatsın
            throw new EDefterHatasi("Kartla imza atılamadı (" + e.Message + "). Kart çıkarılmış olabilir; işlemi yeniden başlatın.", e);
        }
    }

    /// <summary>Bir test özetini imzalayıp sertifika anahtarıyla doğrular.</summary>
    public void ImzaTesti()
    {
        // Adding the current ticks makes the test digest different on every run.
        var ozet = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("e-Defter Kolay imza testi " + DateTime.Now.Ticks));
        var imza = OzetImzala(ozet, HashAlgorithmName.SHA256);
        bool gecerli;
        using (var ecdsa = Sertifika.GetECDsaPublicKey())
        using (var rsa = Sertifika.GetRSAPublicKey())
        {
            // P1363 dene (çoğu akıllı kart CKM_ECDSA çıktısı); DER ise ona göre
            gecerli = ecdsa != null
                ? ecdsa.VerifyHash(ozet, imza) || ecdsa.VerifyHash(ozet, imza, DSASignatureFormat.Rfc3279DerSequence)
                : rsa != null && rsa.VerifyHash(ozet, imza, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        if (!gecerli)
        {
            Kapat();
            throw new EDefterHatasi("Kartın attığı test imzası sertifikayla doğrulanamadı (yanlış anahtar/kart).");
        }
    }

    public void Kapat()
    {
        // Repeated calls are harmless, and errors from disposing the inner signer are swallowed so
        // that Gecersiz is always set.
        if (Gecersiz) return;
        Gecersiz = true;
        try { Ic.Dispose(); } catch { }
    }

    /// <summary>
    /// A using block around this object leaves the card session open.
    /// </summary>
    public void Dispose() { /* asıl kapatma Kapat() ile; çağıranın "using" kalıbı kartı kapatmamalı */ }
}
