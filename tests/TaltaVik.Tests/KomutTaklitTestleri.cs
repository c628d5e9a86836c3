/*
 * Runs Komut.Calistir inside the test process against the mock servers from the Taklitler fixture,
 * and reads the console output and exit code for each command mode. Each test gets a new instance,
 * whose constructor writes the settings file through Ayarlar.Kaydet. Dispose puts back the bytes
 * that were there before, or deletes the file if there was none. The GarbebexIstemci built from
 * the WSDL lets a test set up server state directly before it runs the command: it logs in,
 * creates ledgers and writes summaries. Tests that expect an exception call Komut.Calistir
 * directly, not through the capturing helper.
 */
using System.IO.Compression;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Servis;

namespace TaltaVik.Tests;

/// <summary>
/// Komut.Calistir'ın Garbebex, GİB ve lisans sunucusuna giden modları, taklitlere karşı. Ayarlar programın
/// kendi Ayarlar tipiyle yazılır; kullanıcının ayar dosyası testten sonra geri konur.
/// </summary>
public sealed class KomutTaklitTestleri : IClassFixture<Taklitler>, IDisposable
{
    private static readonly string AyarDosyasi = Path.Combine(Ayarlar.UygulamaKlasoru, "ayarlar.json");
    /// <summary>
    /// The field initializer reads the file before the constructor's Kaydet overwrites it. Null
    /// means no file existed, so Dispose deletes the file instead of restoring it.
    /// </summary>
    private readonly byte[]? _eskiAyar = File.Exists(AyarDosyasi) ? File.ReadAllBytes(AyarDosyasi) : null;
    private readonly Taklitler _taklitler;
    private readonly Ayarlar _ayar;
    /// <summary>
    /// The client is built from the parsed Garbebex contract, so tests can prepare and change
    /// server data without going through Komut.
    /// </summary>
    private readonly GarbebexIstemci _istemci = new(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));

    public KomutTaklitTestleri(Taklitler taklitler)
    {
        _taklitler = taklitler;
        // These are the same customer number, user and password that Parca logs in with, so the
        // command and the direct client see the same companies.
        _ayar = new Ayarlar
        {
            MusteriNo = 100001, KullaniciAdi = "muhasebe", ParolayiHatirla = true, Parola = "Taltavik.2026",
            CiktiKlasoru = Path.Combine(taklitler.Klasor, "cikti"), GibGonderimEtkin = true,
        };
        _ayar.Kaydet();
    }

    public void Dispose()
    {
        if (_eskiAyar != null) File.WriteAllBytes(AyarDosyasi, _eskiAyar);
        else File.Delete(AyarDosyasi);
    }

    /// <summary>
    /// Console.Out is swapped for a StringWriter so everything the command prints comes back with
    /// its exit code. The finally block restores the original writer even when the command throws,
    /// and the exception then reaches the caller.
    /// </summary>
    private static async Task<(int Kod, string Cikti)> Calistir(params string[] args)
    {
        var eski = Console.Out;
        var yazici = new StringWriter();
        Console.SetOut(yazici);
        try { return (await Komut.Calistir(args), yazici.ToString()); }
        finally { Console.SetOut(eski); }
    }

    /// <summary>Şirketin 2026 ayındaki defter parçası; Garbebex'da yoksa önce defteri oluşturur.</summary>
    private async Task<(Sirket S, DefterNo P)> Parca(string kimlik, int ay)
    {
        // Single throws if the identifier matches no company, or more than one, in the 2026 login
        // for that month.
        var s = (await _istemci.Giris(100001, "muhasebe", "Taltavik.2026", 2026, ay)).Sirketler.Single(x => x.Kimlik == kimlik);
        // A ledger is created only when the month has no parts, so repeated calls across tests
        // reuse the same part. The list is read again after creation, and Single requires exactly
        // one part.
        if ((await _istemci.AyinParcalari(s.DonemId, 2026, ay)).Count == 0) await _istemci.DefterOlusturVeBekle(s.DonemId, 2026, ay);
        return (s, (await _istemci.AyinParcalari(s.DonemId, 2026, ay)).Single());
    }

    [Fact]
    public async Task Sirket_kimlikleri_listelenir_yanlis_parola_programin_mesajiyla_biter()
    {
        var (kod, cikti) = await Calistir("--sirket-kimlikleri", "2026", "1");
        Assert.True(kod == 0, cikti);
        Assert.Contains("VKN=4700123456", cikti.Split('\n').Single(s => s.StartsWith("ALFA İNŞAAT")));
        Assert.Contains("TCKN=12345678950", cikti.Split('\n').Single(s => s.StartsWith("BETA GIDA")));

        // After a wrong password is saved, the command is expected to throw EDefterHatasi instead
        // of returning an exit code.
        _ayar.Parola = "yanlis";
        _ayar.Kaydet();
        var hata = await Assert.ThrowsAsync<EDefterHatasi>(() => Komut.Calistir(["--sirket-kimlikleri", "2026", "1"]));
        Assert.Contains("parola hatalı", hata.Message);
    }

    [Fact]
    public async Task Garbebex_parcalar_yilin_her_ayini_yazar()
    {
        // Parca makes sure January has a part. December is not prepared, so it is expected to
        // print "-".
        var (_, p) = await Parca("12345678950", 1);
        var (kod, cikti) = await Calistir("--garbebex-parcalar", "12345678950", "2026");
        Assert.True(kod == 0, cikti);
        Assert.Contains($"  2026/01: {p}", cikti);
        Assert.Contains("  2026/12: -", cikti);
    }

    [Fact]
    public async Task Garbebex_tarama_parcasi_olan_ayi_klasor_ve_berat_durumuyla_yazar()
    {
        await Parca("12345678950", 1);
        var (kod, cikti) = await Calistir("--garbebex-tarama", "2026", "1");
        Assert.True(kod == 0, cikti);
        // The January part exists, but this test writes no month folder for this company, hence
        // klasor=YOK in the expected line.
        Assert.Contains("12345678950 01 parca=1 klasor=YOK gibBerat=yok garbebexOzet=", cikti);
    }

    [Fact]
    public async Task Garbebex_ozet_oku_hatali_parcayi_yazip_devam_eder_bilinmeyen_sirkette_biter()
    {
        var (s, p) = await Parca("12345678950", 1);
        // The stored value has 20 characters. The expected output keeps the first 16 and adds an
        // ellipsis.
        await _istemci.UpdateOzet(s.DonemId, p.PartNo, "K", "0123456789abcdef0123");
        // The types argument K,Y and the parts argument 999999,PartNo form a cross product. The
        // missing part 999999 is reported on its own line and the run continues to exit 0, while
        // type Y on the real part prints "-".
        var (kod, cikti) = await Calistir("--garbebex-ozet-oku", s.Kimlik, "2026", "1", "K,Y", $"999999,{p.PartNo}");
        Assert.True(kod == 0, cikti);
        Assert.Contains("  K parça 999999: hata: 999999 numaralı defter parçası bulunamadı", cikti);
        Assert.Contains($"  K parça {p.PartNo}: 0123456789abcdef…", cikti);
        Assert.Contains($"  Y parça {p.PartNo}: -", cikti);

        // A company identifier that is not in the list ends the command with
        // InvalidOperationException, not an exit code.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Komut.Calistir(["--garbebex-ozet-oku", "1111111111", "2026", "1", "K", "1"]));
    }

    [Fact]
    public async Task Garbebex_ozet_karsilastir_gercek_farkta_1_esit_ya_da_bosta_0_doner()
    {
        // Ay klasörü: imzalı defter ve beratlar, GİB taklidinin karşı imzaladığı GIB- beratları.
        var (s, p) = await Parca("4700123456", 1);
        // The folder is created at the path DefterIsleyici.AyKlasoru gives for the company and
        // January 2026, which is where the command under test looks.
        var klasor = Directory.CreateDirectory(DefterIsleyici.AyKlasoru(_ayar.CiktiKlasoru, s, 2026, 1)).FullName;
        using var imzaci = new TestImzaci();
        var imzalayici = new XadesImzalayici(imzaci, null);
        var hazir = new List<HazirDosya>();
        // Two ledgers are built. K uses the sample yevmiye body with the journal tag replaced by
        // ledger, and Y uses it unchanged. Each is paired with its berat type (KB or YB).
        foreach (var (tur, berat, govde) in new[] { (DefterTuru.K, DefterTuru.KB, OrnekDefter.Yevmiye().Replace(">journal<", ">ledger<")), (DefterTuru.Y, DefterTuru.YB, OrnekDefter.Yevmiye()) })
        {
            var yol = Path.Combine(klasor, $"{s.Kimlik}-202601-{tur}-{p.ParcaEki}.xml");
            File.WriteAllText(yol, await imzalayici.Imzala(DefterSablonu.Defter(govde, tur)));
            // The berat file name is the ledger name with its type segment replaced.
            var beratYolu = yol.Replace($"-{tur}-", $"-{berat}-");
            // The berat carries the signature value and the byte length of the signed ledger file
            // already on disk, so the ledger must be written first.
            File.WriteAllText(beratYolu, await imzalayici.Imzala(DefterSablonu.Berat(OrnekDefter.Berat(tip: berat.ToString()), berat,
                GarbebexYazici.ImzaDegeri(yol)!, new FileInfo(yol).Length)));
            hazir.AddRange([new(tur, yol), new(berat, beratYolu)]);
        }
        var gib = new GibIstemci(imzaci);
        foreach (var paket in Paketleyici.Paketle(klasor, hazir, 202501))
        {
            var id = await gib.Gonder(paket);
            while ((await gib.Durum(id)).Kod == -2) await Task.Delay(200);
            await gib.BeratIndir(id, klasor);
        }
        // YG dışındaki özetler Garbebex'a yazılır.
        foreach (var o in GarbebexYazici.Hesapla(klasor, [p], 2026, 1, []).Where(o => o.Tip != "YG"))
            await _istemci.UpdateOzet(s.DonemId, o.Okuma, o.Tip, o.Deger);

        var (kod, cikti) = await Calistir("--garbebex-ozet-karsilastir", klasor, "2026", "1");
        Assert.True(kod == 0, cikti);
        // With no differing values, the comparison exits 0.
        Assert.Contains("SONUÇ: 7 eşit, 0 farklı, 1 Garbebex'da boş", cikti);

        // Overwriting the K summary turns one equal pair into a difference: 7 equal becomes 6
        // equal plus 1 different, and the exit code becomes 1. The trailing slash on the folder is
        // still accepted.
        await _istemci.UpdateOzet(s.DonemId, p.PartNo, "K", "0123456789abcdef0123");
        (kod, cikti) = await Calistir("--garbebex-ozet-karsilastir", klasor + "/", "2026", "1");
        Assert.Equal(1, kod);
        Assert.Contains($"  K   parça {p.PartNo}: FARKLI", cikti);
        Assert.Contains("SONUÇ: 6 eşit, 1 farklı, 1 Garbebex'da boş", cikti);

        // A folder path under the output folder that does not exist throws EDefterHatasi whose
        // message starts with "Klasör yok:".
        var hata = await Assert.ThrowsAsync<EDefterHatasi>(() => Komut.Calistir(["--garbebex-ozet-karsilastir", Path.Combine(_ayar.CiktiKlasoru, s.Kimlik, "yok", "01"), "2026", "1"]));
        Assert.StartsWith("Klasör yok:", hata.Message);
    }

    [Fact]
    public async Task On_kontrol_tek_sirketi_ay_ay_denetler_sifir_ya_da_birden_cok_eslesmede_1_doner()
    {
        await Parca("12345678950", 1);
        // The lowercase search term "gıda" matches exactly one company, so the month-by-month
        // check runs and exits 0.
        var (kod, cikti) = await Calistir("--on-kontrol", "gıda", "2026", "1");
        Assert.True(kod == 0, cikti);
        Assert.Contains("Şirket: BETA GIDA (12345678950)", cikti);
        Assert.Contains("--- 01/2026: Garbebex'da defter OLUŞTURULMUŞ", cikti);

        (kod, cikti) = await Calistir("--on-kontrol", "a", "2026", "1");
        // The term "a" matches three companies, so the command only lists them and returns 1.
        Assert.Equal(1, kod);
        Assert.Contains("Eşleşen şirket: 3. ALFA İNŞAAT, BETA GIDA, GAMA TEKSTİL", cikti);
        (kod, cikti) = await Calistir("--on-kontrol", "yok", "2026", "1");
        // With no match, the whole output is the header with count 0, and the exit code is 1.
        Assert.Equal((1, "Eşleşen şirket: 0. "), (kod, cikti.TrimEnd('\r', '\n')));
    }

    [Fact]
    public async Task Kontrol_raporu_bomlu_yazar_xlsx_cikar_pdf_yaziciyi_takippdf_gibi_bildirir()
    {
        var rapor = Path.Combine(_taklitler.Klasor, "rapor.txt");
        var xlsx = Path.Combine(_taklitler.Klasor, "takip.xlsx");
        // The command throws on the PDF step, yet the text report and the xlsx are asserted
        // afterwards, so both exist on disk despite the failure.
        var hata = await Assert.ThrowsAsync<EDefterHatasi>(() => Komut.Calistir(["--kontrol", "GAMA", "2026", "1", "2", rapor, Path.Combine(_taklitler.Klasor, "takip.pdf"), xlsx]));
        Assert.Equal("'Microsoft Print to PDF' yazıcısı bulunamadı; Excel olarak kaydedin.", hata.Message);
        // EF BB BF is the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(rapor).Take(3));
        Assert.Contains("GAMA TEKSTİL (3890456712) — 02/2026", File.ReadAllText(rapor));
        using var zip = ZipFile.OpenRead(xlsx);
        Assert.NotNull(zip.GetEntry("xl/worksheets/sheet1.xml"));
    }

    [Fact]
    public async Task Servis_kontrol_iki_sozlesmeyi_karsilastirir_ulasilamayani_bildirir()
    {
        var (kod, cikti) = await Calistir("--servis-kontrol");
        Assert.True(kod == 0, cikti);
        Assert.Contains("Garbebex: servis sözleşmesi değişmemiş.", cikti);
        Assert.Contains("GİB: servis sözleşmesi değişmemiş.", cikti);

        // The shared active profile's GİB WSDL address is pointed at a path on the mock port that
        // gives no contract. The finally block restores it so later tests use the real mock
        // address. An unreachable contract is reported, but the exit code stays 0.
        var wsdl = Profil.Aktif.Gib.WsdlUrl;
        Profil.Aktif.Gib.WsdlUrl = $"http://127.0.0.1:{_taklitler.Port}/yok?wsdl";
        try { (kod, cikti) = await Calistir("--servis-kontrol"); }
        finally { Profil.Aktif.Gib.WsdlUrl = wsdl; }
        Assert.True(kod == 0, cikti);
        Assert.Contains("GİB: sözleşme kontrol edilemedi", cikti);
    }

    [Theory]
    [InlineData("--lisans-durum", "Lisans etkinleştirilmedi")]
    [InlineData("--lisans-yenile", "Lisans etkinleştirilmedi")]
    [InlineData("--lisans-mukellef", "RET    Lisans bilgileri eksik; lisansı yeniden etkinleştirin.")]
    public async Task Lisanssiz_durum_yenileme_ve_mukellef_izni_1_ile_biter(string komut, string beklenen)
    {
        // Every license mode is given the same VKN. Without activation each ends with 1, and its
        // output starts with the expected message.
        var (kod, cikti) = await Calistir(komut, "4700123456");
        Assert.Equal(1, kod);
        Assert.StartsWith(beklenen, cikti);
    }

    [Fact]
    public async Task Lisans_etkinlestirme_kodu_EDK_KODdan_alir_sunucu_reddeder()
    {
        // Without EDK_KOD the command refuses before contacting the server. Once the variable is
        // set, the mock license server rejects the request. The finally block clears the variable
        // for other tests.
        var hata = await Assert.ThrowsAsync<EDefterHatasi>(() => Komut.Calistir(["--lisans-etkinlestir"]));
        Assert.Equal("EDK_KOD ortam değişkenine aktivasyon kodunu yazın.", hata.Message);
        Environment.SetEnvironmentVariable("EDK_KOD", "ABCD-1234");
        try { hata = await Assert.ThrowsAsync<EDefterHatasi>(() => Komut.Calistir(["--lisans-etkinlestir"])); }
        finally { Environment.SetEnvironmentVariable("EDK_KOD", null); }
        Assert.Equal("Bu test sunucusu lisans etkinleştirmez.", hata.Message);
    }

    [Fact]
    public async Task Oz_test_ec_anahtarla_ve_zaman_damgasiyla_gecer()
    {
        // A sample month folder is written, then signed with an EC key and timestamped through the
        // mock TSA endpoint. The output must name the curve and report that all checks passed.
        var kaynak = OrnekDefter.AyKlasoru(Path.Combine(_taklitler.Klasor, "oz-ornek"));
        var (kod, cikti) = await Calistir("--oz-test", kaynak, Path.Combine(_taklitler.Klasor, "oz-imzali"),
            $"http://127.0.0.1:{_taklitler.Port}/tsa", "--ec");
        Assert.True(kod == 0, cikti);
        Assert.Contains("ECDSA P-256", cikti);
        Assert.Contains("SONUÇ: TÜM TESTLER GEÇTİ", cikti);
    }
}
