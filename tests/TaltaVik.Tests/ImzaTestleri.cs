using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Imza;

namespace TaltaVik.Tests;

public class ImzaTestleri
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Imzali_defter_dogrulanir_tutari_degisince_reddedilir(bool ec)
    {
        using var imzaci = new TestImzaci(ec);
        var imzali = await new XadesImzalayici(imzaci, null).Imzala(DefterSablonu.Defter(OrnekDefter.Yevmiye(), DefterTuru.Y));

        var sonuc = ImzaDogrulayici.Dogrula(imzali);
        Assert.True(sonuc.Gecerli, string.Join("; ", sonuc.Hatalar));

        var degisik = ImzaDogrulayici.Dogrula(imzali.Replace(">1500.00<", ">1600.00<"));
        Assert.False(degisik.Gecerli);
        Assert.Contains(degisik.Hatalar, h => h.Contains("Belge özeti tutmuyor"));
    }
}
