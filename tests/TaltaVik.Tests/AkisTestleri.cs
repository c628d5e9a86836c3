/*
 * Runs the main window's one-button process end to end against the simulated services. Each test
 * opens the form, selects companies, logs in to the Garbebex simulator, ticks steps and a month
 * range, then awaits Baslat. Meanwhile a Kisi instance, given one answer per expected dialog,
 * responds and records the dialog titles. Rapor copies a report ListView's rows into a list before
 * pressing a button, so assertions read the rows afterwards. AyiHazirla prepares a month outside
 * the window, so steps 3 and 4 can be tested alone. Dispose closes every open form, so the next
 * test in the shared PencereOrtami collection starts with none.
 */
using System.Windows.Forms;
using TaltaVik.Arayuz;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Lisans;
using TaltaVik.Servis;
using static TaltaVik.Tests.Kisi;

namespace TaltaVik.Tests;

/// <summary>
/// Tek tuşla işlem: bağlı ana pencerede Başlat'a basılır; onayı, ara soruyu ve sondaki raporu Kisi
/// yanıtlar, raporun satırları (şirket, ay, dört adım) okunur.
/// </summary>
[Collection(nameof(PencereOrtami))]
public sealed class AkisTestleri : IClassFixture<Taklitler>, IDisposable
{
    private readonly PencereOrtami _ortam;
    /// <summary>
    /// This separate client is built from the bundled WSDL and lets the tests log in, query and
    /// prepare data in the Garbebex simulator directly, alongside what the window does.
    /// </summary>
    private readonly GarbebexIstemci _g = new(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));

    public AkisTestleri(Taklitler _, PencereOrtami ortam) => _ortam = ortam;

    public void Dispose()
    {
        // ToList copies the collection first, because closing a form removes it from
        // Application.OpenForms while it is being enumerated.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
    }

    private string Klasor => Path.Combine(_ortam.Klasor, "akis");
    private string Cikti => Path.Combine(Klasor, "cikti");

    /// <summary>Adımları ve ay aralığını pencerede seçer.</summary>
    private static void Isaretle(AnaForm f, int ilkAy, int sonAy, params int[] adimlar)
    {
        // The checkboxes _adim1 to _adim4 are set from adimlar, so Isaretle(f, 1, 2, 1, 2) ticks
        // steps 1 and 2 and clears steps 3 and 4.
        for (var i = 1; i <= 4; i++) Alan<CheckBox>(f, "_adim" + i).Checked = adimlar.Contains(i);
        // Combo indices are zero-based, so month 1 is index 0; ilkAy 1 and sonAy 2 select January
        // through February.
        Alan<ComboBox>(f, "_ay").SelectedIndex = ilkAy - 1;
        Alan<ComboBox>(f, "_ayBitis").SelectedIndex = sonAy - 1;
    }

    /// <summary>Rapor penceresinin satırlarını alır ve düğmesine basar.</summary>
    private static Action<Form> Rapor(List<string[]> satirlar, string dugme) => r =>
    {
        // Each row becomes an array of its subitem texts. The tests index it as company, month,
        // then one column per step, so r[2] is step 1 and r[5] is step 4.
        satirlar.AddRange(Denetimler<ListView>(r).Single().Items.Cast<ListViewItem>()
            .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
        Bas(r, dugme);
    };

    /// <summary>
    /// DefterIsleyici.Hazirla'nın lisans denetiminden sonraki işi: ayın defterini Garbebex taklidinde oluşturur,
    /// K/Y ile beratlarını ve defter raporunu indirip imzalar, Paketleyici ile paketler.
    /// </summary>
    private async Task<string> AyiHazirla(Sirket s, int ay, IImzaci imzaci)
    {
        // The year is fixed at 2026, which matches the login and the month folder below.
        await _g.DefterOlusturVeBekle(s.DonemId, 2026, ay);
        var klasor = DefterIsleyici.AyKlasoru(Cikti, s, 2026, ay);
        Directory.CreateDirectory(klasor);
        var imzalayici = new XadesImzalayici(imzaci, null);
        var hazir = new List<HazirDosya>();
        // Downloads the zip for one part and type and takes its first .xml entry. It then applies
        // the sablon transform, signs the result and writes it under the entry's name. Finally it
        // adds the file to hazir for packaging.
        async Task<string> Hazirla(DefterNo d, DefterTuru tur, Func<string, string> sablon)
        {
            var (_, zip) = await _g.XmlIndir(s, s.DonemId, d.PartNo, tur.ToString());
            using var arsiv = new System.IO.Compression.ZipArchive(new MemoryStream(zip));
            var giris = arsiv.Entries.First(e => e.Name.EndsWith(".xml"));
            using var okuyucu = new StreamReader(giris.Open());
            var yol = Path.Combine(klasor, giris.Name);
            // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the signed
            // text.
            File.WriteAllText(yol, await imzalayici.Imzala(sablon(okuyucu.ReadToEnd())), new System.Text.UTF8Encoding(false));
            hazir.Add(new HazirDosya(tur, yol));
            return yol;
        }
        foreach (var d in await _g.AyinParcalari(s.DonemId, 2026, ay))
        {
            // Each ledger is signed before its berat, because the berat template needs that
            // ledger's SignatureValue and file length; K pairs with KB and Y pairs with YB.
            foreach (var (tur, berat) in new[] { (DefterTuru.K, DefterTuru.KB), (DefterTuru.Y, DefterTuru.YB) })
            {
                var defter = await Hazirla(d, tur, x => DefterSablonu.Defter(x, tur));
                // The ledger is re-read from disk, so the signature value and the FileInfo length
                // both come from the file as written.
                var imza = ImzaDogrulayici.Dogrula(File.ReadAllText(defter), false).SignatureValue;
                await Hazirla(d, berat, x => DefterSablonu.Berat(x, berat, imza, new FileInfo(defter).Length));
            }
            // DR is only wrapped and signed as a ledger; no berat is made for it.
            await Hazirla(d, DefterTuru.DR, x => DefterSablonu.Defter(x, DefterTuru.DR));
        }
        Paketleyici.Paketle(klasor, hazir, Profil.Aktif.KebirBeratTekBasinaIlkDonem);
        return klasor;
    }

    [Fact]
    public void Adim_1_2_fis_hatali_sirketi_sorup_dusurur_digerleri_lisans_reddinde_durur_takip_kaydedilir()
    {
        var f = Pencere(Klasor, yil: 2026);
        var gama = Kisi.Sec(f, "3890456712");
        var beta = Kisi.Sec(f, "12345678950");
        Bekle(_g.Giris(100001, "muhasebe", "Taltavik.2026", 2026, 1));
        Isaretle(f, 1, 2, 1, 2);
        // Deleting the tracking file first means the final Contains check can only pass on what
        // this run writes.
        var takip = Path.Combine(Ayarlar.UygulamaKlasoru, "takip-2026.json");
        File.Delete(takip);
        List<string[]> ara = [], son = [];
        // Evet confirms the start prompt. The first Rapor collects the fiş-error list and
        // continues with the other companies. The second Rapor collects the final report and
        // closes it. These three answers match the three titles asserted below.
        using var kisi = new Kisi(Evet, Rapor(ara, "Diğerleriyle devam et"), Rapor(son, "Kapat"));

        Bekle(f.Baslat());

        Assert.Equal(["Tek tuşla çalıştır", "Fiş hatası olan şirketler", "Tek tuşla işlem raporu"], kisi.Basliklar);
        // Only Gama's February may appear in the fiş-error list; its third column carries the
        // message naming the fiş.
        var gamaSubat = Assert.Single(ara);
        Assert.Equal(("GAMA TEKSTİL", "02"), (gamaSubat[0], gamaSubat[1]));
        Assert.Contains("nolu fiş", gamaSubat[2]);
        // Gama's January was created while its February was dropped, so the simulator has parts
        // for month 1 and none for month 2.
        Assert.NotEmpty(Bekle(_g.AyinParcalari(gama.DonemId, 2026, 1)));
        Assert.Empty(Bekle(_g.AyinParcalari(gama.DonemId, 2026, 2)));
        // The expected rejection text comes from calling the same licence check directly, so
        // Beta's step 2 column must show exactly that message.
        var red = Assert.Throws<EDefterHatasi>(() => Bekle(LisansYoneticisi.MukellefIzni(beta.Kimlik, beta.KisaAd)));
        var betaOcak = son.Single(r => r[0] == "BETA GIDA" && r[1] == "01");
        Assert.Equal(("✔ oluşturuldu", "✖ " + red.Message), (betaOcak[2], betaOcak[3]));
        Assert.Equal("✔ oluşturuldu", son.Single(r => r[0] == "GAMA TEKSTİL" && r[1] == "01")[2]);
        // No month folder exists for Beta, so the licence refusal stopped it before anything was
        // written out.
        Assert.False(Directory.Exists(DefterIsleyici.AyKlasoru(Cikti, beta, 2026, 1)));
        Assert.False(Directory.Exists(DefterIsleyici.AyKlasoru(Cikti, beta, 2026, 2)));
        Assert.Contains(gama.Kimlik, File.ReadAllText(takip));
    }

    [Fact]
    public void Adim_3_4_hazir_ayi_KB_YB_DR_sirasiyla_gonderir_beratlari_indirir_ve_Garbebexya_yazar()
    {
        var f = Pencere(Klasor, yil: 2026);
        var alfa = Kisi.Sec(f, "4700123456");
        Bekle(_g.Giris(100001, "muhasebe", "Taltavik.2026", 2026, 1));
        // The month is prepared with the window's own signer, so steps 3 and 4 find a ready folder
        // without steps 1 and 2 running.
        var klasor = Bekle(AyiHazirla(alfa, 1, f.ImzaciAl()!));
        Isaretle(f, 1, 1, 3, 4);
        // Adı bu KB paketinin adı ve "_" ile başlayan başka bir paketin gönderim kaydı bu paketi gönderilmiş saydırmaz.
        GibKayit.Gonderildi(Directory.GetFiles(klasor, "*-KB-*.zip").Single().Replace(".zip", "_2.zip"), "");
        var gunluk = Path.Combine(Log.Klasor, $"taltavik-{DateTime.Now:yyyy-MM}.log");
        // The month's log file is deleted, so the send order below is read only from this run's
        // lines.
        File.Delete(gunluk);
        List<string[]> son = [];
        using var kisi = new Kisi(Evet, Rapor(son, "Kapat"));

        Bekle(f.Baslat());

        // No fiş-error dialog appears here, so Kisi answers only the start prompt and the final
        // report.
        Assert.Equal(["Tek tuşla çalıştır", "Tek tuşla işlem raporu"], kisi.Basliklar);
        var satir = son.Single();
        Assert.Equal("✔ onaylı berat indi", satir[4]);
        Assert.StartsWith("✔ yazıldı", satir[5]);
        // On each log line ending with the send message, the fourth space-separated token is the
        // file name; mapped to types, these must come in the order KB, YB, DR.
        Assert.Equal(["KB", "YB", "DR"], File.ReadAllLines(gunluk).Where(m => m.EndsWith(" GİB'e gönderiliyor..."))
            .Select(m => DefterTuruYardimci.DosyaAdindan(m.Split(' ')[3]).ToString()));
        foreach (var tur in new[] { "KB", "YB" })
        {
            // For KB and YB, exactly one berat returned by GİB, saved with a GIB- prefix, must
            // exist and must carry a counter-signature value.
            var gibBerat = Directory.GetFiles(klasor, $"GIB-*-{tur}-*.xml").Single();
            var karsi = GarbebexYazici.KarsiImzaDegeri(gibBerat);
            Assert.NotNull(karsi);
            // Satırlara bölünmüş karşı imza da Garbebex'ya boşluksuz yazılan değeri verir.
            File.WriteAllText(gibBerat, File.ReadAllText(gibBerat).Replace(karsi, karsi.Insert(40, "\n")));
        }
        var parcalar = Bekle(_g.AyinParcalari(alfa.DonemId, 2026, 1));
        // Hesapla derives the values for each part from the folder. Each value must equal what the
        // simulator holds under the same reading and type, which shows that step 4 wrote them.
        foreach (var o in GarbebexYazici.Hesapla(klasor, parcalar, 2026, 1, []))
            Assert.Equal(o.Deger, Bekle(_g.Ozet(alfa.DonemId, o.Okuma, o.Tip)));
    }
}
