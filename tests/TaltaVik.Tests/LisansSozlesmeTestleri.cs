/*
 * Checks the signing contract between client and server. A request signature must cover the
 * method, the path with its query, the timestamp and the body. A signed license must be accepted
 * only under the matching key and inside its validity window. Both tests use a fresh P-256 key
 * from EcDsa.Create and the IEEE P1363 fixed-field signature format, so signatures are raw r‖s
 * bytes rather than DER.
 */
using System.Security.Cryptography;
using System.Text;
using TaltaVik.Sunucu.Sozlesme;

namespace TaltaVik.Tests;

public class LisansSozlesmeTestleri
{
    [Fact]
    public void IstekImzasi_yontem_yol_zaman_ve_govde_uzerinden_dogrulanir()
    {
        using var anahtar = EcDsa.Create(ECCurve.NamedCurves.nistP256);
        var govde = Encoding.UTF8.GetBytes("{\"mukellefKodu\":\"ab\"}");
        // Imzala returns Base64Url text, which is decoded back to the raw signature bytes that
        // VerifyData needs. The method is signed in lower case but the passing check below uses
        // "POST", so the text to be signed does not depend on the method's case.
        var imza = Base64Url.Coz(IstekImzasi.Imzala(anahtar, "post", "/api/v1/mukellef?x=1", 1700000000, govde));
        // Rebuilds the text to be signed from the four parts and checks it against the single
        // signature, so each assertion below changes exactly one part.
        bool Dogru(string y, string yol, long z, byte[] g) => anahtar.VerifyData(
            IstekImzasi.ImzalanacakMetin(y, yol, z, g), imza, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        Assert.True(Dogru("POST", "/api/v1/mukellef?x=1", 1700000000, govde));
        // Changing any one part must break verification: the method, the query value, the
        // timestamp by one second, or one extra trailing space byte in the body.
        Assert.False(Dogru("GET", "/api/v1/mukellef?x=1", 1700000000, govde));
        Assert.False(Dogru("POST", "/api/v1/mukellef?x=2", 1700000000, govde));
        Assert.False(Dogru("POST", "/api/v1/mukellef?x=1", 1700000001, govde));
        Assert.False(Dogru("POST", "/api/v1/mukellef?x=1", 1700000000, [.. govde, 32]));
    }

    [Fact]
    public void Lisans_belgesi_yalniz_dogru_anahtar_ve_gecerlilik_araliginda_kabul_edilir()
    {
        using var anahtar = EcDsa.Create(ECCurve.NamedCurves.nistP256);
        // A second, unrelated key on the same curve, used to show that a signature made with the
        // right key is still refused under another key.
        using var baska = EcDsa.Create(ECCurve.NamedCurves.nistP256);
        var verilis = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        var belge = new LisansBelgesi
        {
            LisansId = Guid.NewGuid(), BuroId = Guid.NewGuid(), BuroUnvani = "Örnek Büro", CihazId = Guid.NewGuid(),
            DonemBaslangicUtc = verilis, DonemBitisUtc = verilis.AddYears(1), VerilisUtc = verilis,
            GecerlilikSonuUtc = verilis.AddDays(30), AzamiMukellef = 50, EmanetAcik = false,
        };
        // The signature is taken over these serialized bytes, and the bytes and the signature both
        // travel Base64Url-encoded inside ImzaliLisans.
        var b = LisansDogrulayici.Serilestir(belge);
        var imzali = new ImzaliLisans(Base64Url.Kodla(b),
            Base64Url.Kodla(anahtar.SignData(b, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));

        Assert.Equal("Örnek Büro", LisansDogrulayici.Dogrula(imzali, anahtar, verilis.AddDays(1))?.BuroUnvani);
        // Five minutes before VerilisUtc is still accepted but six minutes is not, so Dogrula
        // tolerates a clock skew of at least five and under six minutes.
        Assert.NotNull(LisansDogrulayici.Dogrula(imzali, anahtar, verilis.AddMinutes(-5)));
        Assert.Null(LisansDogrulayici.Dogrula(imzali, anahtar, verilis.AddMinutes(-6)));
        // One second past GecerlilikSonuUtc is rejected, even though DonemBitisUtc lies a year
        // later.
        Assert.Null(LisansDogrulayici.Dogrula(imzali, anahtar, verilis.AddDays(30).AddSeconds(1)));
        Assert.Null(LisansDogrulayici.Dogrula(imzali, baska, verilis.AddDays(1)));
        // A signature field that is not valid Base64Url makes Dogrula return null rather than
        // throw.
        Assert.Null(LisansDogrulayici.Dogrula(imzali with { Imza = "@@" }, anahtar, verilis.AddDays(1)));
    }
}
