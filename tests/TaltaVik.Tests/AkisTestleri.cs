using TaltaVik.Arayuz;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Lisans;
using TaltaVik.Servis;

namespace TaltaVik.Tests;

/// <summary>Tek tuşla işlemin dört adımı, ana pencerenin kendi adım yöntemleriyle, taklit sunuculara karşı.</summary>
public sealed class AkisTestleri : IClassFixture<Taklitler>, IDisposable
{
    private readonly string? _eskiAyar = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _cikti;
    private readonly GarbebexIstemci _g = new(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
    private readonly TestImzaci _imzaci = new();
    private readonly Ilerleme _ilerleme = new();
    private AnaForm? _pencere;

    private sealed class Ilerleme : IProgress<string>
    {
        public readonly List<string> Mesajlar = [];
        public void Report(string m) { lock (Mesajlar) Mesajlar.Add(m); }
    }

    /// <summary>Ayarlar (giriş, çıktı klasörü, GİB'e doğrudan gönderim) geçici bir klasörde.</summary>
    public AkisTestleri(Taklitler t)
    {
        // Pencere kendi ileti döngüsü olmadan kurulur; devamlar o döngüyü beklemesin.
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
        var kok = Path.Combine(t.Klasor, Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(kok, "ayar"));
        _cikti = Path.Combine(kok, "cikti");
        new Ayarlar { MusteriNo = 100001, KullaniciAdi = "muhasebe", ParolayiHatirla = true, Parola = "Taltavik.2026",
            CiktiKlasoru = _cikti, GibGonderimEtkin = true, ZamanDamgasiKullan = false }.Kaydet();
    }

    public void Dispose()
    {
        _pencere?.Dispose();
        _imzaci.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _eskiAyar);
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = true;
    }

    private async Task<(AnaForm, Func<string, Sirket>)> Baglan()
    {
        _pencere = new AnaForm();
        await _pencere.BaglanDene();
        var giris = await _g.Giris(100001, "muhasebe", "Taltavik.2026", 2026, 1);
        return (_pencere, ad => giris.Sirketler.Single(s => s.KisaAd == ad));
    }

    private AnaForm.Istek Istek(int[] aylar, Sirket s) =>
        new([.. aylar], [.. aylar.Select(ay => new AnaForm.AkisSatiri(s, ay))], [s], new(), _pencere!,
            true, 2026, true, false, false, _imzaci, "");

    /// <summary>
    /// DefterIsleyici.Hazirla'nın lisans denetiminden sonraki işi: ayın defterini Garbebex taklidinde oluşturur,
    /// K/Y ile beratlarını ve defter raporunu indirip imzalar, Paketleyici ile paketler.
    /// </summary>
    private async Task<string> AyiHazirla(Sirket s, int ay)
    {
        await _g.DefterOlusturVeBekle(s.DonemId, 2026, ay);
        var klasor = DefterIsleyici.AyKlasoru(_cikti, s, 2026, ay);
        Directory.CreateDirectory(klasor);
        var imzalayici = new XadesImzalayici(_imzaci, null);
        var hazir = new List<HazirDosya>();
        async Task<string> Hazirla(DefterNo d, DefterTuru tur, Func<string, string> sablon)
        {
            var (_, zip) = await _g.XmlIndir(s, s.DonemId, d.PartNo, tur.ToString());
            using var arsiv = new System.IO.Compression.ZipArchive(new MemoryStream(zip));
            var giris = arsiv.Entries.First(e => e.Name.EndsWith(".xml"));
            using var okuyucu = new StreamReader(giris.Open());
            var yol = Path.Combine(klasor, giris.Name);
            File.WriteAllText(yol, await imzalayici.Imzala(sablon(okuyucu.ReadToEnd())), new System.Text.UTF8Encoding(false));
            hazir.Add(new HazirDosya(tur, yol));
            return yol;
        }
        foreach (var d in await _g.AyinParcalari(s.DonemId, 2026, ay))
        {
            foreach (var (tur, berat) in new[] { (DefterTuru.K, DefterTuru.KB), (DefterTuru.Y, DefterTuru.YB) })
            {
                var defter = await Hazirla(d, tur, x => DefterSablonu.Defter(x, tur));
                var imza = ImzaDogrulayici.Dogrula(File.ReadAllText(defter), false).SignatureValue;
                await Hazirla(d, berat, x => DefterSablonu.Berat(x, berat, imza, new FileInfo(defter).Length));
            }
            await Hazirla(d, DefterTuru.DR, x => DefterSablonu.Defter(x, DefterTuru.DR));
        }
        Paketleyici.Paketle(klasor, hazir, Profil.Aktif.KebirBeratTekBasinaIlkDonem);
        return klasor;
    }

    [Fact]
    public async Task Adim1_aylari_sirayla_olusturur_fis_hatali_ayda_sirketi_dusurur()
    {
        var (pencere, sirket) = await Baglan();
        var gama = sirket("GAMA TEKSTİL");
        var ist = Istek([1, 2], gama);

        foreach (var ay in ist.Aylar)
            await pencere.AkisGarbebexHazirlik(ist.DushedenGecenler(ay), 2026, ay, ist.Baski, ist.Dusur, _ilerleme, default);

        Assert.Equal("✔ oluşturuldu", ist.Baski(gama, 1).Adim[1]);
        Assert.NotEmpty(await _g.AyinParcalari(gama.DonemId, 2026, 1));
        Assert.Equal(2, ist.Dustu[gama.Kimlik]);
        Assert.Contains("nolu fiş", ist.Baski(gama, 2).Adim[1]);
        Assert.Empty(await _g.AyinParcalari(gama.DonemId, 2026, 2));
    }

    [Fact]
    public async Task Adim2_lisans_reddinde_durur_ve_ayi_nedeniyle_dusurur()
    {
        var (pencere, sirket) = await Baglan();
        var beta = sirket("BETA GIDA");
        var ist = Istek([3], beta);

        await pencere.AkisDefterOlustur(ist, _ilerleme, default);

        var red = await Assert.ThrowsAsync<EDefterHatasi>(() => LisansYoneticisi.MukellefIzni(beta.Kimlik, beta.KisaAd));
        Assert.Equal("✖ " + red.Message, ist.Baski(beta, 3).Adim[2]);
        Assert.Equal(3, ist.Dustu[beta.Kimlik]);
        Assert.False(Directory.Exists(DefterIsleyici.AyKlasoru(_cikti, beta, 2026, 3)));
    }

    [Fact]
    public async Task Adim3_hazir_ayi_KB_YB_DR_sirasiyla_gonderir_ve_GIB_beratlarini_indirir()
    {
        var (pencere, sirket) = await Baglan();
        var alfa = sirket("ALFA İNŞAAT");
        var klasor = await AyiHazirla(alfa, 1);
        var satir = new AnaForm.AkisSatiri(alfa, 1);

        await pencere.AkisGibGonderIndir([satir], 2026, _imzaci, _ilerleme, default);

        Assert.Equal("✔ onaylı berat indi", satir.Adim[3]);
        Assert.Equal(["KB", "YB", "DR"], _ilerleme.Mesajlar.Where(m => m.EndsWith(" GİB'e gönderiliyor..."))
            .Select(m => DefterTuruYardimci.DosyaAdindan(m.Split(' ')[0]).ToString()));
        foreach (var tur in new[] { "KB", "YB" })
            Assert.NotNull(GarbebexYazici.KarsiImzaDegeri(Directory.GetFiles(klasor, $"GIB-*-{tur}-*.xml").Single()));
    }

    [Fact]
    public async Task Adim4_hesaplanan_degerleri_Garbebexya_yazar()
    {
        var (pencere, sirket) = await Baglan();
        var beta = sirket("BETA GIDA");
        var klasor = await AyiHazirla(beta, 1);
        var gib = new GibIstemci(_imzaci);
        foreach (var paket in Directory.GetFiles(klasor, "*B-*.zip").Select(GibIstemci.PaketKimligi))
        {
            await gib.Gonder(Path.Combine(klasor, paket + ".zip"));
            while (!(await gib.Durum(paket)).Islendi) { }
            await gib.BeratIndir(paket, klasor);
        }

        Assert.StartsWith("✔ yazıldı", await pencere.AkisLucayaYaz(beta, 2026, 1, _ilerleme));

        var parcalar = await _g.AyinParcalari(beta.DonemId, 2026, 1);
        foreach (var o in GarbebexYazici.Hesapla(klasor, parcalar, 2026, 1, []))
            Assert.Equal(o.Deger, await _g.Ozet(beta.DonemId, o.Okuma, o.Tip));
    }
}
