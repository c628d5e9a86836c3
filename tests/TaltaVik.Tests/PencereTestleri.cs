/*
 * Drives the main window's menu actions end to end. Each test opens an AnaForm against the mock
 * servers, and a Kisi instance answers the dialogs the window raises, in order, while recording
 * their titles. The constructor subscribes to Log.Yazildi, so every log line written during a test
 * lands in _gunluk, where assertions search it by level and text. Dispose unsubscribes and closes
 * any forms still open, so the next test starts with no windows. The tests share the PencereOrtami
 * collection fixture for its temporary folder and its runner for external commands.
 */
using System.Drawing;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TaltaVik.Arayuz;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Servis;
using static TaltaVik.Tests.Kisi;

namespace TaltaVik.Tests;

/// <summary>
/// Ana pencerenin menülerden yapılan işleri: pencere bu süreçte Xvfb ekranında açılır, taklit
/// sunuculara bağlanır; pencerelerin sorduklarını Kisi yanıtlar.
/// </summary>
[Collection(nameof(PencereOrtami))]
public sealed class PencereTestleri : IClassFixture<Taklitler>, IDisposable
{
    /// <summary>
    /// Collection-wide fixture; its Klasor is passed to every window created here and holds the
    /// files the tests write.
    /// </summary>
    private readonly PencereOrtami _ortam;
    /// <summary>
    /// Yazildi adds entries under a lock on the list itself, so concurrent log writes cannot
    /// corrupt it.
    /// </summary>
    private readonly List<(LogSeviye Seviye, string Metin)> _gunluk = [];

    /// <summary>
    /// The Taklitler class fixture is requested only so the mock servers exist before a window
    /// connects; the instance itself is discarded.
    /// </summary>
    public PencereTestleri(Taklitler _, PencereOrtami ortam)
    {
        _ortam = ortam;
        Log.Yazildi += Yazildi;
    }

    private void Yazildi(string m, LogSeviye s) { lock (_gunluk) _gunluk.Add((s, m)); }

    public void Dispose()
    {
        Log.Yazildi -= Yazildi;
        // ToList copies the open-form collection first, because closing a form removes it from
        // Application.OpenForms while the loop is running.
        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
    }

    private AnaForm Pencere(Action<Ayarlar>? ayar = null, int? yil = null) => Kisi.Pencere(_ortam.Klasor, ayar, yil);

    /// <summary>
    /// Signs the default two-voucher journal, wrapped as a Y ledger, and blocks until the XAdES
    /// signer finishes.
    /// </summary>
    private static string Imzali(IImzaci imzaci) =>
        Bekle(new XadesImzalayici(imzaci, null).Imzala(DefterSablonu.Defter(OrnekDefter.Yevmiye(), DefterTuru.Y)));

    [Fact]
    public void Kart_sertifikasi_listelenir_yanlis_PIN_reddedilir_oturum_tek_PINle_imzalar_menuden_kapanir()
    {
        // README'deki gibi: geçici klasörde SoftHSM2 kartı, RSA anahtarı ve sertifikası.
        var hsm = Directory.CreateDirectory(Path.Combine(_ortam.Klasor, "hsm")).FullName;
        // SoftHSM reads its token directory from this config through SOFTHSM2_CONF, so the token
        // is created inside the test folder.
        File.WriteAllText(Path.Combine(hsm, "softhsm2.conf"), $"directories.tokendir = {hsm}\nobjectstore.backend = file\n");
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(hsm, "softhsm2.conf"));
        const string Kutuphane = "/usr/lib/softhsm/libsofthsm2.so";
        // Creates an empty token labelled TaltaVik; the user PIN set here is the one supplied by
        // the second dialog answer.
        _ortam.Calistir("softhsm2-util", "--init-token --free --label TaltaVik --so-pin 87654321 --pin 123456");
        // Generates a self-signed RSA certificate with non-repudiation key usage. The key is
        // converted to unencrypted PKCS#8 for import, and the certificate is written as DER under
        // the same id and label, so the key and certificate objects pair up on the token.
        _ortam.Calistir("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout kart.key -out kart.crt -days 30 -subj \"/CN=Kart Muhur/C=TR\" -addext keyUsage=critical,nonRepudiation");
        _ortam.Calistir("openssl", "pkcs8 -topk8 -nocrypt -in kart.key -out kart.p8");
        _ortam.Calistir("softhsm2-util", "--import kart.p8 --token TaltaVik --label imza --id 01 --pin 123456");
        _ortam.Calistir("openssl", "x509 -in kart.crt -outform DER -out kart.der");
        _ortam.Calistir("pkcs11-tool", $"--module {Kutuphane} --token-label TaltaVik --login --pin 123456 --write-object kart.der --type cert --id 01 --label imza");

        // Points the window at the PKCS#11 library instead of the certificate store as its signing
        // source.
        var f = Pencere(a => (a.ImzaKaynagi, a.Pkcs11Kutuphanesi) = (ImzaKaynagi.Pkcs11, Kutuphane));
        // Kisi answers the two PIN prompts in order: a wrong PIN first, then the token's user PIN.
        using var kisi = new Kisi(Yaz("000000"), Yaz("123456"));
        f.SertifikalariYukle();

        // The first ImzaciAl receives the wrong PIN, returns null and logs an error; the second
        // call succeeds.
        Assert.Null(f.ImzaciAl());
        Assert.Contains(_gunluk, g => g.Seviye == LogSeviye.Hata && g.Metin.Contains("PIN hatalı"));
        var oturum = f.ImzaciAl()!;
        Assert.Equal("Kart Muhur", oturum.Sertifika.GetNameInfo(X509NameType.SimpleName, false));
        // Three further ImzaciAl calls all sign without a new prompt, so the open session is
        // reused; only two PIN dialog titles are recorded.
        for (var i = 0; i < 3; i++)
            Assert.True(ImzaDogrulayici.Dogrula(Imzali(f.ImzaciAl()!)).Gecerli);
        Assert.Equal(["Kart PIN'i", "Kart PIN'i"], kisi.Basliklar);

        // Closing the session from the menu marks the earlier signer invalid, and any later
        // signing attempt throws EDefterHatasi.
        f.ImzaOturumunuKapat(sessiz: false);
        Assert.True(oturum.Gecersiz);
        Assert.Throws<EDefterHatasi>(() => oturum.OzetImzala(new byte[32], HashAlgorithmName.SHA256));
    }

    [Fact]
    public void Depodaki_sertifika_listelenir_ve_PINsiz_imzalar()
    {
        // With default settings the signer comes from the certificate store, and no Kisi is
        // created because no dialog is expected.
        var f = Pencere();
        f.SertifikalariYukle();
        var oturum = f.ImzaciAl()!;
        Assert.Equal("Depo Muhur", oturum.Sertifika.GetNameInfo(X509NameType.SimpleName, false));
        Assert.True(ImzaDogrulayici.Dogrula(Imzali(oturum)).Gecerli);
    }

    [Fact]
    public void Gib_paket_sorgusu_formu_denetler_sonuclari_gosterir_ve_panoya_kopyalar()
    {
        var f = Pencere();
        var hatalar = new List<string>();
        var satir = 0;
        using var kisi = new Kisi(s =>
        {
            // The id field is recognised by its 11-character limit, and the part field by its
            // default text.
            var kimlik = Denetimler<TextBox>(s).First(t => t.MaxLength == 11);
            var parca = Denetimler<TextBox>(s).First(t => t.Text == "000000, 000001");
            string Hata() => Denetimler<Label>(s).Single(l => l.ForeColor == Color.Firebrick).Text;
            // First a two-digit id, then a valid id with a non-numeric part list; each attempt
            // leaves its message in the Firebrick error label.
            kimlik.Text = "12";
            Bas(s, "Sorgula"); hatalar.Add(Hata());
            (kimlik.Text, parca.Text) = ("3890456712", "yok");
            Bas(s, "Sorgula"); hatalar.Add(Hata());
            // Part 0 with the KB box cleared narrows the query to YB packages of part 000000, one
            // row per month.
            parca.Text = "0";
            Denetimler<CheckBox>(s).First(c => c.Text.StartsWith("KB")).Checked = false;
            Bas(s, "Sorgula");
        }, s =>
        {
            // The second answer records the result row count before copying to the clipboard and
            // closing.
            satir = Denetimler<ListView>(s).Single().Items.Count;
            Bas(s, "Panoya kopyala");
            Bas(s, "Kapat");
        });

        Bekle(f.GibPaketSorgula());

        Assert.Equal(["Önce geçerli bir firma kimliği seçin.", "En az bir parça numarası yazın."], hatalar);
        Assert.Equal(7, satir);   // geçen yılın son ayından bu yılın altıncı ayına, yalnız YB, tek parça
        // The clipboard holds CRLF-joined, tab-separated rows: a header naming the queried id,
        // then one row per month ending in the not-found status.
        var pano = Clipboard.GetText().Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("GİB paket durumu — 3890456712", pano[0]);
        Assert.Equal(7, pano.Count(x => x.EndsWith("-YB-000000\t— GİB'de yok")));
    }

    [Fact]
    public void Durum_sorgusu_gonderilmis_paketin_onayli_beratini_indirir()
    {
        var f = Pencere();
        var s = Sec(f, "12345678950");
        var ay = DateTime.Today.AddMonths(-1);
        // AyKlasoru maps the output root, company and month to the folder where the window looks
        // for that month's packages.
        var klasor = Directory.CreateDirectory(DefterIsleyici.AyKlasoru(Path.Combine(_ortam.Klasor, "cikti"), s, ay.Year, ay.Month)).FullName;
        var paket = $"{s.Kimlik}-{ay:yyyyMM}-YB-000000";
        var imzaci = f.ImzaciAl()!;
        // A YB berat for last month is signed, zipped under the package name and sent to the mock
        // GİB service directly, without going through the window.
        var berat = Bekle(new XadesImzalayici(imzaci, null).Imzala(DefterSablonu.Berat(OrnekDefter.Berat(ay.Year, ay.Month), DefterTuru.YB, "QUJD", 1000)));
        using (var zip = ZipFile.Open(Path.Combine(klasor, paket + ".zip"), ZipArchiveMode.Create))
        using (var yazici = new StreamWriter(zip.CreateEntry(paket + ".xml").Open()))
            yazici.Write(berat);
        Bekle(new GibIstemci(imzaci).Gonder(Path.Combine(klasor, paket + ".zip")));

        // Repeats the status query up to eight times until the approved berat zip, prefixed GIB-,
        // appears in the month folder.
        for (var i = 0; i < 8 && !File.Exists(Path.Combine(klasor, $"GIB-{paket}.zip")); i++)
            Bekle(f.DurumSorgula(false));

        Assert.True(File.Exists(Path.Combine(klasor, $"GIB-{paket}.zip")));
        Assert.Contains(_gunluk, g => g.Seviye == LogSeviye.Basari && g.Metin == paket + ": GİB onaylı berat indirildi.");
    }

    [Fact]
    public void Sahipsiz_aylar_taranir_kesintisiz_secilir_yeniden_eskiye_silinir_ve_klasoru_arsivlenir()
    {
        // Creates ledgers for two months of one company directly through the ledger service
        // client, so the window's scan finds them with no local owner.
        var garbebex = new GarbebexIstemci(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
        Bekle(garbebex.Giris(100001, "muhasebe", "Taltavik.2026", 2026, 1));
        foreach (var ay in new[] { 1, 2 }) Bekle(garbebex.DefterOlusturVeBekle(2101, 2026, ay));
        var f = Pencere(yil: 2026);
        var s = Sec(f, "4700123456");
        // A January folder holding an extra file checks that deleting the month archives its
        // folder under _arsiv instead of discarding it.
        var ocak = Directory.CreateDirectory(DefterIsleyici.AyKlasoru(Path.Combine(_ortam.Klasor, "cikti"), s, 2026, 1)).FullName;
        File.WriteAllText(Path.Combine(ocak, "not.txt"), "eski");
        var aylar = new List<string>();
        // Dialog answers in order: acknowledge the first message, work the month list, acknowledge
        // the ordering warning raised by the first delete press, then confirm the deletion.
        using var kisi = new Kisi(Tamam, liste =>
        {
            var lv = Denetimler<ListView>(liste).Single();
            aylar.AddRange(lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            lv.Items[0].Checked = false;   // şubat işaretsiz, ocak işaretli: kural uyarır
            Bas(liste, "Seçilenleri Garbebex'dan sil…");
            // With both months checked the selection is contiguous, so the second press leads to
            // the confirmation answered Evet.
            lv.Items[0].Checked = true;
            Bas(liste, "Seçilenleri Garbebex'dan sil…");
        }, Tamam, Evet);

        Bekle(f.SahipsizDefterleriTemizle());

        // The list shows the newer month first.
        Assert.Equal(["02/2026", "01/2026"], aylar);
        Assert.Equal(["Garbebex'daki sahipsiz defterler", "Garbebex'daki sahipsiz e-defter kayıtları", "Garbebex'daki sahipsiz e-defter kayıtları", "Garbebex'dan sil"], kisi.Basliklar);
        Assert.Empty(Bekle(garbebex.AyinParcalari(2101, 2026, 1)));
        Assert.Empty(Bekle(garbebex.AyinParcalari(2101, 2026, 2)));
        Assert.False(Directory.Exists(ocak));
        Assert.Single(Directory.GetFiles(Path.Combine(_ortam.Klasor, "cikti", "_arsiv", s.Kimlik), "not.txt", SearchOption.AllDirectories));
        // The third word of each deletion log line is the month, showing February was deleted
        // before January, in line with the rule that only the latest month can be removed.
        var silinen = _gunluk.Where(g => g.Metin.EndsWith("Garbebex'daki e-defter kaydı silindi.")).Select(g => g.Metin.Split(' ')[2]).ToList();
        Assert.Equal(["02/2026:", "01/2026:"], silinen);
    }

    [Fact]
    public void Portal_metninden_berat_donemleri_alinir_ve_tablo_menusuyle_degisir()
    {
        var f = Pencere();
        using var kisi = new Kisi(p =>
        {
            // The pasted portal text mixes a one-field-per-line layout with a single-line layout;
            // the periods of both companies are read from it.
            Denetimler<TextBox>(p).Single().Text = "ALFA İNŞAAT\n4700123456\nAylık\nGAMA TEKSTİL 3890456712 3 Aylık\n";
            Bas(p, "Sayfayı oku");
            Bas(p, "Kapat");
        }, Tamam);

        f.PortaldanDonemAl();

        Assert.Equal(["GİB portalından berat dönemleri", "GİB portalından berat dönemleri"], kisi.Basliklar);
        var donemler = Ayarlar.Yukle().BeratDonemleri;
        // Periods are stored in settings, keyed by tax id, under the names Aylik and UcAylik.
        Assert.Equal(("Aylik", "UcAylik"), (donemler["4700123456"], donemler["3890456712"]));
        var tablo = Alan<DataGridView>(f, "_tablo");
        // Selects a cell in the row whose Tag holds this company's id, so the context menu item
        // applies to that company.
        tablo.Rows.Cast<DataGridViewRow>().First(r => ((AnaForm.TSatir)r.Tag!).S.Kimlik == "12345678950").Cells[1].Selected = true;
        tablo.ContextMenuStrip!.Items.Cast<ToolStripItem>().First(i => i.Text == "Berat dönemi: 3 Aylık").PerformClick();
        Assert.Equal("UcAylik", Ayarlar.Yukle().BeratDonemleri["12345678950"]);
    }

    [Fact]
    public void Disa_aktarma_Excel_dosyasini_yazar_PDFde_yazicinin_olmadigini_bildirir()
    {
        var f = Pencere();
        var xlsx = Path.Combine(_ortam.Klasor, "takip.xlsx");
        // Dialog answers: the Excel save path, a No to the dialog that follows the Excel export,
        // then the PDF save path.
        using var kisi = new Kisi(Dosya(xlsx), Hayir, Dosya(Path.Combine(_ortam.Klasor, "takip.pdf")));

        f.DisaAktar(AnaForm.CiktiBicimi.Excel);
        f.DisaAktar(AnaForm.CiktiBicimi.Pdf);

        // An xlsx file is a zip archive; the first worksheet's XML must contain a company name
        // from the mock data.
        using (var zip = ZipFile.OpenRead(xlsx))
        using (var sayfa = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()))
            Assert.Contains("GAMA TEKSTİL", sayfa.ReadToEnd());
        // PDF export needs a printer named Microsoft Print to PDF; without one, an error is logged
        // and no file is written.
        Assert.Contains(_gunluk, g => g.Seviye == LogSeviye.Hata && g.Metin.Contains("'Microsoft Print to PDF' yazıcısı bulunamadı"));
        Assert.False(File.Exists(Path.Combine(_ortam.Klasor, "takip.pdf")));
    }

    [Fact]
    public void Ayarlar_Kaydette_yazilir_Vazgecte_degismez_dogrudan_gonderim_onay_ister()
    {
        // Direct sending to GİB starts disabled so that turning it on can be tested.
        var f = Pencere(a => a.GibGonderimEtkin = false);
        var eski = Ayarlar.Yukle().CiktiKlasoru;
        var yeni = Path.Combine(_ortam.Klasor, "baska");
        static CheckBox Gib(Form a) => Denetimler<CheckBox>(a).Single(c => c.Text.StartsWith("GİB'e doğrudan"));
        // Three settings dialogs. The first is cancelled. The second saves a new output folder but
        // declines the sending confirmation. The third turns sending on and accepts the
        // confirmation.
        using var kisi = new Kisi(
            a => { Denetimler<TextBox>(a).First().Text = yeni; Gib(a).Checked = true; Bas(a, "Vazgeç"); },
            a => { Denetimler<TextBox>(a).First().Text = yeni; Gib(a).Checked = true; Bas(a, "Kaydet"); }, Hayir,
            a => { Gib(a).Checked = true; Bas(a, "Kaydet"); }, Evet);

        f.AyarlarAc();
        Assert.Equal((eski, false), (Ayarlar.Yukle().CiktiKlasoru, Ayarlar.Yukle().GibGonderimEtkin));
        f.AyarlarAc();
        // Saving keeps the new folder, while the declined confirmation leaves direct sending off.
        Assert.Equal((yeni, false), (Ayarlar.Yukle().CiktiKlasoru, Ayarlar.Yukle().GibGonderimEtkin));
        f.AyarlarAc();
        Assert.True(Ayarlar.Yukle().GibGonderimEtkin);
        // Five dialogs carry the Ayarlar title: the three settings windows and the two
        // confirmation prompts.
        Assert.Equal(5, kisi.Basliklar.Count(b => b == "Ayarlar"));
    }

    [Fact]
    public void Servis_kontrolu_menuden_sozlesmeleri_karsilastirir_ve_sonucu_gosterir()
    {
        var f = Pencere();
        // The monthly log file is deleted first, so the assertions read only lines written by this
        // check.
        var gunluk = Path.Combine(Log.Klasor, $"taltavik-{DateTime.Now:yyyy-MM}.log");
        File.Delete(gunluk);
        using var kisi = new Kisi(Tamam);

        // Both service contracts must match their stored copies: each writes a Detay line, and no
        // Uyari line may appear.
        Bekle(f.ServisKontrolu(elle: true));

        Assert.Equal(["Servis kontrolü"], kisi.Basliklar);
        Assert.Contains("[Detay] Garbebex: servis sözleşmesi değişmemiş.", File.ReadAllText(gunluk));
        Assert.Contains("[Detay] GİB: servis sözleşmesi değişmemiş.", File.ReadAllText(gunluk));
        Assert.DoesNotContain("[Uyari]", File.ReadAllText(gunluk));
    }

    [Fact]
    public void Imzali_dosya_menuden_imza_sema_ve_kurallarla_dogrulanir()
    {
        var f = Pencere();
        // The file is named with the Y type segment, and the report then names Y for the
        // Schematron check.
        var yol = Path.Combine(_ortam.Klasor, $"{OrnekDefter.Vkn}-202601-Y-000001.xml");
        File.WriteAllText(yol, Imzali(f.ImzaciAl()!));
        using var kisi = new Kisi(Dosya(yol), Tamam);

        f.DosyaDogrula();

        // The most recent success entry is the validation report, listing the signature, XSD and
        // Schematron results.
        var rapor = _gunluk.Last(g => g.Seviye == LogSeviye.Basari).Metin;
        Assert.Contains("İmza: GEÇERLİ", rapor);
        Assert.Contains("Şema (XSD): geçerli", rapor);
        Assert.Contains("Schematron (Y): geçerli", rapor);
    }

    [Fact]
    public void Klasor_acma_olmayan_klasoru_bildirir_gunluk_klasorunu_kabuga_verir()
    {
        var yok = Path.Combine(_ortam.Klasor, "cikti-yok");
        // A missing folder only logs a warning; an existing folder is handed to the shell, and no
        // absence message is logged for it.
        AnaForm.KlasorAc(yok);
        Directory.CreateDirectory(Log.Klasor);
        AnaForm.KlasorAc(Log.Klasor);

        Assert.Contains(_gunluk, g => g.Seviye == LogSeviye.Uyari && g.Metin == "Klasör yok: " + yok);
        Assert.DoesNotContain(_gunluk, g => g.Metin == "Klasör yok: " + Log.Klasor);
    }
}
