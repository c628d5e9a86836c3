/*
 * Tests signing and status queries against the local services the Taklitler fixture starts. The
 * first test checks that a timestamped signature fails before login and verifies after it. It then
 * checks that one flipped bit in the embedded timestamp is reported as a timestamp signature
 * error. The second test checks that querying an unknown package throws with a [304] code.
 */
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Servis;

namespace TaltaVik.Tests;

public class TaklitTestleri(Taklitler taklitler) : IClassFixture<Taklitler>
{
    private static GarbebexIstemci Istemci() => new(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));

    [Fact]
    public async Task Garbebex_zaman_damgasi_oturumla_alinir_ve_imzaya_baglanir()
    {
        var istemci = Istemci();
        var belge = DefterSablonu.Defter(OrnekDefter.Yevmiye(), DefterTuru.Y);
        using var imzaci = new TestImzaci();
        // The token is read through the lambda only at signing time, so before Giris the timestamp
        // request must fail.
        await Assert.ThrowsAsync<EDefterHatasi>(() =>
            new XadesImzalayici(imzaci, ZamanDamgasi.GarbebexMerkezi(() => istemci.Token)).Imzala(belge));

        await istemci.Giris(100001, "muhasebe", "Taltavik.2026", 2026, 1);
        var imzali = await new XadesImzalayici(imzaci, ZamanDamgasi.GarbebexMerkezi(() => istemci.Token)).Imzala(belge);
        var sonuc = ImzaDogrulayici.Dogrula(imzali, zamanDamgasiZorunlu: true);
        Assert.True(sonuc.Gecerli, string.Join("; ", sonuc.Hatalar));
        // A stamp time within the last five minutes shows the timestamp was issued for this
        // signing.
        Assert.True(sonuc.DamgaZamani > DateTimeOffset.UtcNow.AddMinutes(-5));

        // İmzası bozuk damga hiçbir zaman damgası sunucusunun imzaladığı damga değildir.
        var damga = System.Text.RegularExpressions.Regex.Match(imzali, "<xades:EncapsulatedTimeStamp>([^<]+)<").Groups[1].Value;
        var bozuk = Convert.FromBase64String(damga);
        // Flipping one bit leaves the token decodable, so the timestamp signature check is the
        // only one expected to fail.
        bozuk[bozuk.Length - 1] ^= 1;
        var sahte = ImzaDogrulayici.Dogrula(imzali.Replace(damga, Convert.ToBase64String(bozuk)), zamanDamgasiZorunlu: true);
        Assert.Equal(["Zaman damgasının imzası doğrulanamadı."], sahte.Hatalar);
    }

    [Fact]
    public async Task Gib_bilinmeyen_paketi_imzali_istekle_sorar_ve_bulunamadi_der()
    {
        using var imzaci = new TestImzaci();
        var hata = await Assert.ThrowsAsync<EDefterHatasi>(() => new GibIstemci(imzaci).Durum("4700123456-202601-YB-000001"));
        Assert.Contains("[304]", hata.Message);
    }
}
