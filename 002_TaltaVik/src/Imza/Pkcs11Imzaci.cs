/*
 * Lists the signing certificates on inserted PKCS#11 tokens, then opens and logs in a session on
 * the token that holds a chosen certificate and finds the private key that goes with it. The
 * library, the logged-in session and the key handle stay open for the whole life of the object, so
 * OzetImzala can sign many digests without asking for the PIN again. Each signature is converted
 * to a fixed layout and passed to ImzayiKontrolEt before it is returned. Dispose logs out and then
 * releases the session and the library, in that order.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using TaltaVik.Core;

namespace TaltaVik.Imza;

/// <summary>
/// Akıllı kart / token (PKCS#11) ile imza atar — özel anahtar karttan hiçbir zaman çıkmaz.
/// </summary>
public sealed class Pkcs11Imzaci : IImzaci, IDisposable
{
    /// <summary>Bilinen kart kütüphaneleri.</summary>
    public static readonly string[] BilinenKutuphaneler =
    [
        @"C:\Windows\System32\akisp11.dll",            // Akis (TÜBİTAK)
        @"C:\Program Files\Akis\akisp11.dll",
        @"C:\GarbebexEDefter\akisp11.dll",                 // GARBEBEX e-Defter ile gelen
        @"C:\Windows\System32\eTPKCS11.dll",           // Gemalto / SafeNet
        @"C:\Windows\System32\gtop11pk11.dll",         // Gemalto .NET
        @"C:\Windows\System32\aetpkss1.dll",           // SafeNet eToken PKI
        @"C:\Windows\System32\eps2003csp11.dll",
        @"C:\Windows\System32\ArkPkcs11.dll",
        @"C:\Windows\System32\arksigner-pkcs11.dll",
        @"C:\Windows\System32\cryptoki.dll",
    ];

    /// <summary>Takılı karttaki imzaya uygun bir sertifika, kart üzerindeki kimliği ve slotu.</summary>
    public record KartSertifikasi(X509Certificate2 Sertifika, byte[] Kimlik, ulong SlotId);

    /// <summary>Takılı karttaki imza-uygun sertifikalar (boş liste: kart/okuyucu takılı değil ya da imza sertifikası yok).</summary>
    public static List<KartSertifikasi> Sertifikalar(string kutuphane)
    {
        // Returns an empty list when no slot has a token or no certificate passes
        // ImzayiKontrolEt's sibling check ImzayaUygun; each slot's read-only session is disposed
        // before the next slot is opened.
        var sonuc = new List<KartSertifikasi>();
        var f = new Pkcs11InteropFactories();
        using var lib = f.Pkcs11LibraryFactory.LoadPkcs11Library(f, kutuphane, AppType.MultiThreaded);
        // A blank (uninitialised) token, such as SoftHSM2's spare slot, refuses sessions with
        // CKR_TOKEN_NOT_RECOGNIZED, so only initialised tokens are read.
        foreach (var slot in lib.GetSlotList(SlotsType.WithTokenPresent).Where(y => y.GetTokenInfo().TokenFlags.TokenInitialized))
        {
            using var s = slot.OpenSession(SessionType.ReadOnly);
            var aranan = new List<IObjectAttribute> { s.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
            foreach (var ch in s.FindAllObjects(aranan))
            {
                var oznitelik = s.GetAttributeValue(ch, [CKA.CKA_VALUE, CKA.CKA_ID]);
                var cert = X509CertificateLoader.LoadCertificate(oznitelik[0].GetValueAsByteArray()!);
                if (!SertifikaYardimci.ImzayaUygun(cert, out _)) continue;
                // CKA_ID is kept, or an empty array if the token has none, so the constructor can
                // pair the certificate with a key.
                sonuc.Add(new KartSertifikasi(cert, oznitelik[1].GetValueAsByteArray() ?? [], slot.SlotId));
            }
        }
        // Ordering by a bool puts certificates for which NitelikliMi is true first; the sort is
        // stable, so slot order is kept within each group.
        return [.. sonuc.OrderByDescending(k => SertifikaYardimci.NitelikliMi(k.Sertifika))];
    }

    /// <summary>
    /// These three stay valid together until Dispose; the key handle is only meaningful inside this
    /// session.
    /// </summary>
    private readonly IPkcs11Library _kutuphane;
    private readonly ISession _oturum;
    private readonly IObjectHandle _anahtar;

    public X509Certificate2 Sertifika { get; }

    /// <summary>Bilinen kütüphanelerden hangisi varsa (hiçbiri yoksa null).</summary>
    public static string? KutuphaneBul() => BilinenKutuphaneler.FirstOrDefault(File.Exists);

    /// <param name="kutuphane">PKCS#11 kütüphane dosyasının (.dll) tam yolu.</param>
    /// <param name="sertifika">Kullanılacak (imzaya uygun) sertifika.</param>
    /// <param name="pin">Kart PIN'i.</param>
    public Pkcs11Imzaci(string kutuphane, X509Certificate2 sertifika, string pin)
    {
        Sertifika = sertifika;
        var f = new Pkcs11InteropFactories();
        _kutuphane = f.Pkcs11LibraryFactory.LoadPkcs11Library(f, kutuphane, AppType.MultiThreaded);
        try
        {
            foreach (var slot in _kutuphane.GetSlotList(SlotsType.WithTokenPresent).Where(y => y.GetTokenInfo().TokenFlags.TokenInitialized))
            {
                // Only the session on the slot holding the certificate is kept; sessions on the
                // other slots are disposed before the loop moves on.
                var s = slot.OpenSession(SessionType.ReadOnly);
                var maske = new List<IObjectAttribute>
                {
                    s.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    s.Factories.ObjectAttributeFactory.Create(CKA.CKA_VALUE, sertifika.RawData),
                };
                var bulunanlar = s.FindAllObjects(maske);
                if (bulunanlar.Count == 0) { s.Dispose(); continue; } // bu kartta yok — sıradaki karta bak

                // The CKA_ID of the first match is used to find the private key with the same
                // identifier.
                var kimlik = s.GetAttributeValue(bulunanlar[0], [CKA.CKA_ID])[0].GetValueAsByteArray()!;
                try
                {
                    s.Login(CKU.CKU_USER, pin);
                }
                catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) { }
                catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_INCORRECT || e.RV == CKR.CKR_PIN_LEN_RANGE)
                {
                    s.Dispose();
                    throw new EDefterHatasi("PIN hatalı. (Art arda hatalı giriş kartı bloke eder.)");
                }
                catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_LOCKED)
                {
                    s.Dispose();
                    throw new EDefterHatasi("Kart PIN'i bloke olmuş.");
                }

                // İmza anahtarı: aynı ID ile — bulunamazsa imza yetkili (CKA_SIGN) özel anahtarı dene
                var anahtarlar = s.FindAllObjects([
                    s.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                    s.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, kimlik)]);
                // The fallback takes the first private key that may sign, which on a token with
                // several keys may not belong to the certificate; OzetImzala passes every result
                // to ImzayiKontrolEt together with the certificate.
                if (anahtarlar.Count == 0)
                    anahtarlar = s.FindAllObjects([
                        s.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                        s.Factories.ObjectAttributeFactory.Create(CKA.CKA_SIGN, true)]);
                if (anahtarlar.Count == 0)
                {
                    s.Dispose();
                    throw new EDefterHatasi("Kartta sertifikaya ait özel anahtar bulunamadı.");
                }
                _oturum = s;
                _anahtar = anahtarlar[0];
                return;
            }
            throw new EDefterHatasi("Seçilen sertifika takılı kartlarda bulunamadı. Kart çıkarılmış olabilir.");
        }
        catch { _kutuphane.Dispose(); throw; }
    }

    public byte[] OzetImzala(byte[] ozet, HashAlgorithmName alg)
    {
        byte[] imza;
        if (((IImzaci)this).EcMi)
        {
            // CKM_ECDSA: özeti olduğu gibi imzalar.
            // Bazı sürücüler ham (P1363) verir, bazıları DER — her ikisini de kabul et.
            using var mekanizma = _oturum.Factories.MechanismFactory.Create(CKM.CKM_ECDSA);
            imza = _oturum.Sign(mekanizma, _anahtar, ozet);
            var n = SertifikaYardimci.EcParcaUzunlugu(Sertifika);
            // A result of exactly 2n bytes is taken as raw r||s; anything else is parsed as DER.
            // For example, with n = 32, a 70-byte DER signature becomes 64 bytes.
            if (imza.Length != 2 * n) imza = DerdenRs(imza, n);
        }
        else
        {
            // CKM_RSA_PKCS: özeti DigestInfo içinde imzalar.
            using var mekanizma = _oturum.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
            // CKM_RSA_PKCS only pads and signs its input, so the digest must already be wrapped in
            // a DigestInfo that names the hash algorithm.
            imza = _oturum.Sign(mekanizma, _anahtar, SertifikaYardimci.DigestInfo(ozet, alg));
        }
        SertifikaYardimci.ImzayiKontrolEt(Sertifika, ozet, imza, alg);
        return imza;
    }

    private static byte[] DerdenRs(byte[] der, int n)
    {
        var okuyucu = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        // DER integers may carry a leading zero byte for sign. If n is 32 and r is 33 bytes with a
        // leading zero, stripping leaves 32 bytes, which are copied at offset 0. A 31-byte s is
        // copied at offset 64 - 31 = 33, leaving one zero pad byte in front of it.
        var r = okuyucu.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray();
        var s = okuyucu.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray();
        var sonuc = new byte[2 * n];
        r.CopyTo(sonuc, n - r.Length);
        s.CopyTo(sonuc, 2 * n - s.Length);
        return sonuc;
    }

    public void Dispose()
    {
        // Logout errors, for example from a token that has been removed, are ignored so that the
        // session and the library are still released.
        try { _oturum?.Logout(); } catch { }
        _oturum?.Dispose();
        _kutuphane.Dispose();
    }
}
