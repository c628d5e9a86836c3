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
        var imza = Base64Url.Coz(IstekImzasi.Imzala(anahtar, "post", "/api/v1/mukellef?x=1", 1700000000, govde));
        bool Dogru(string y, string yol, long z, byte[] g) => anahtar.VerifyData(
            IstekImzasi.ImzalanacakMetin(y, yol, z, g), imza, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        Assert.True(Dogru("POST", "/api/v1/mukellef?x=1", 1700000000, govde));
        Assert.False(Dogru("GET", "/api/v1/mukellef?x=1", 1700000000, govde));
        Assert.False(Dogru("POST", "/api/v1/mukellef?x=2", 1700000000, govde));
        Assert.False(Dogru("POST", "/api/v1/mukellef?x=1", 1700000001, govde));
        Assert.False(Dogru("POST", "/api/v1/mukellef?x=1", 1700000000, [.. govde, 32]));
    }
}
