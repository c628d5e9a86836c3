/*
 * Starts the built TaltaVik.exe in a separate process for each command. HOME and XDG_CONFIG_HOME
 * point at a temporary folder owned by the test instance, and the exit code is returned with
 * stdout and stderr joined. The screenshot commands are judged by ResimCizildi, which samples the
 * written PNG on a 7-pixel grid. The tracking-report test calls AnaForm's static methods directly
 * and compares the text with the cells of the generated xlsx. The verify test signs a ledger in
 * process, then checks it through the exe.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Xml.Linq;
using TaltaVik.Arayuz;

namespace TaltaVik.Tests;

/// <summary>
/// Programın kişisiz çalışan işleri: komutlar ayrı bir süreçte (Mono'da, Xvfb ekranında), ayarlar ve
/// günlük geçici bir ev klasöründe.
/// </summary>
public sealed class KomutTestleri : IDisposable
{
    /// <summary>TaltaVik.exe'nin kopyası test derlemesinin yanında (test sunucusu başka klasörde çalışır).</summary>
    private static readonly string Bin = Path.GetDirectoryName(typeof(KomutTestleri).Assembly.Location)!;
    /// <summary>
    /// A Guid in the name keeps each test instance in its own folder, and Dispose deletes it
    /// recursively.
    /// </summary>
    private readonly string _klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "taltavik-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_klasor, true);

    private (int Kod, string Cikti) Calistir(params string[] args)
    {
        var exe = Path.Combine(Bin, "TaltaVik.exe");
        // Under Mono the child is started as "mono TaltaVik.exe args"; otherwise the exe runs
        // directly. Each argument is wrapped in double quotes so paths with spaces stay one
        // argument.
        var mono = Type.GetType("Mono.Runtime") != null;
        var bilgi = new ProcessStartInfo(mono ? "mono" : exe, string.Join(" ", (mono ? args.Prepend(exe) : args).Select(a => $"\"{a}\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _klasor };
        bilgi.EnvironmentVariables["HOME"] = _klasor;
        bilgi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(_klasor, ".config");
        using var p = Process.Start(bilgi)!;
        // stderr is read asynchronously while stdout is drained, so a full stderr pipe cannot
        // stall the child.
        var hata = p.StandardError.ReadToEndAsync();
        var cikti = p.StandardOutput.ReadToEnd();
        // The wait is capped at 120000 ms, two minutes. The exit code is read only after the
        // process has ended.
        Assert.True(p.WaitForExit(120_000), "Komut iki dakikada bitmedi: " + string.Join(" ", args));
        return (p.ExitCode, cikti + hata.Result);
    }

    /// <summary>Pencere resmi boş değil: en az birkaç farklı renk var.</summary>
    private void ResimCizildi(string ad, int enAzGenislik)
    {
        using var resim = new Bitmap(Path.Combine(_klasor, ad));
        Assert.True(resim.Width >= enAzGenislik, $"{ad}: {resim.Size}");
        var renkler = new HashSet<int>();
        // With a 7-pixel step, an image 1000 pixels wide gives 143 sampled columns. The image must
        // show more than 8 distinct ARGB values to count as drawn.
        for (int x = 0; x < resim.Width; x += 7)
            for (int y = 0; y < resim.Height; y += 7)
                renkler.Add(resim.GetPixel(x, y).ToArgb());
        Assert.True(renkler.Count > 8, $"{ad}: yalnız {renkler.Count} renk");
    }

    [Fact]
    public void Ana_pencere_ornek_tabloyla_acilir_ve_resmi_cizilir()
    {
        var (kod, cikti) = Calistir("--ekran-ana", "a.png");
        Assert.True(kod == 0, cikti);
        ResimCizildi("a.png", 1000);
    }

    [Fact]
    public void Lisans_penceresi_lisanssiz_acilista_acilir()
    {
        var (kod, cikti) = Calistir("--ekran-lisans", "b.png");
        Assert.True(kod == 0, cikti);
        ResimCizildi("b.png", 400);
    }

    [Fact]
    public void Profil_ornegi_exe_yanina_varsayilan_servis_adresleriyle_yazilir()
    {
        // The profile is written next to the exe in Bin, not in the temporary folder, so the
        // finally block must delete it.
        var yol = Path.Combine(Bin, "profil.json");
        try
        {
            var (kod, cikti) = Calistir("--profil-ornegi");
            Assert.True(kod == 0, cikti);
            Assert.Contains("Yazıldı: " + yol, cikti);
            var profil = System.Text.Json.JsonDocument.Parse(File.ReadAllText(yol)).RootElement;
            // The written PortalUrl must equal the default of a freshly constructed Profil.
            Assert.Equal(new Core.Profil().Gib.PortalUrl, profil.GetProperty("Gib").GetProperty("PortalUrl").GetString());
        }
        finally { File.Delete(yol); }
    }

    [Fact]
    public void Takip_raporu_ornekten_metin_ve_aynisi_xlsx_olarak_cikar()
    {
        var takip = AnaForm.TakipOlustur(AnaForm.TakipOrnegi(), 2026);
        var satirlar = AnaForm.TakipMetni(takip).Split([Environment.NewLine], StringSplitOptions.None);
        Assert.Contains($"Hatalı: {takip.Say(AnaForm.HTur.Hata)}", satirlar[1]);
        Assert.True(takip.Satirlar.Count >= 6 && takip.Notlar.Count > 0);
        Assert.All(satirlar.Skip(4).Take(takip.Satirlar.Count), s => Assert.Equal(15, s.Split('\t').Length));

        var yol = Path.Combine(_klasor, "takip.xlsx");
        AnaForm.TakipXlsx(takip, yol);
        using var zip = ZipFile.OpenRead(yol);
        XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var sayfa = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var stiller = XDocument.Load(zip.GetEntry("xl/styles.xml")!.Open());
        var hucreler = sayfa.Descendants(x + "row").Select(r => r.Elements(x + "c").ToList()).ToList();
        // Tablo başlığından sonrası metindekiyle satır satır aynı (saatli başlık ve sayılar satırı hariç).
        Assert.Equal(satirlar.Skip(3).TakeWhile(s => s != "Notlar").Where(s => s.Length > 0),
            hucreler.Skip(3).Select(r => string.Join("\t", r.Select(c => c.Value))).TakeWhile(s => s != "Notlar").Where(s => s.Length > 0));
        // Hatalı ayın hücresi Turler'deki hata zeminiyle boyanır.
        var hata = hucreler.SelectMany(r => r).First(c => (int)c.Attribute("s")! == 2 + (int)AnaForm.HTur.Hata);
        // The style index selects a cellXfs entry, whose fillId selects a fill. That fill's
        // fgColor must be FF followed by the hex RGB of the error type's background colour.
        var dolgu = stiller.Descendants(x + "cellXfs").Elements().ElementAt((int)hata.Attribute("s")!).Attribute("fillId")!.Value;
        var renk = AnaForm.Turler[(int)AnaForm.HTur.Hata].Arka;
        Assert.Equal($"FF{renk.R:X2}{renk.G:X2}{renk.B:X2}", stiller.Descendants(x + "fill").ElementAt(int.Parse(dolgu)).Descendants(x + "fgColor").Single().Attribute("rgb")!.Value);
    }

    [Fact]
    public async Task Dogrula_programin_imzaladigini_gecirir_degisenide_1_eksik_dosyada_2_doner()
    {
        using var imzaci = new Defter.TestImzaci();
        // The file name follows the VKN-period-type-part pattern the verify command reads.
        var yol = Path.Combine(_klasor, $"{OrnekDefter.Vkn}-202601-Y-000001.xml");
        var imzali = await new Imza.XadesImzalayici(imzaci, null).Imzala(Defter.DefterSablonu.Defter(OrnekDefter.Yevmiye(), Dogrulama.DefterTuru.Y));
        File.WriteAllText(yol, imzali);
        var (kod, cikti) = Calistir("--dogrula", yol);
        Assert.True(kod == 0, cikti);
        Assert.Contains("İmza: GEÇERLİ", cikti);
        Assert.Contains("Schematron (Y): geçerli", cikti);

        // Changing an amount after signing must make the signature invalid, giving exit code 1. A
        // missing file gives exit code 2 with HATA and the file name.
        File.WriteAllText(yol, imzali.Replace(">1500.00<", ">1600.00<"));
        (kod, cikti) = Calistir("--dogrula", yol);
        Assert.True(kod == 1, cikti);
        Assert.Contains("İmza: GEÇERSİZ", cikti);

        (kod, cikti) = Calistir("--dogrula", Path.Combine(_klasor, "yok.xml"));
        Assert.True(kod == 2, cikti);
        Assert.Contains("HATA: ", cikti);
        Assert.Contains("yok.xml", cikti);
    }

    [Fact]
    public void Bilinmeyen_komut_kullanimi_yazar_ve_2_ile_biter()
    {
        var (kod, cikti) = Calistir("--bilinmeyen");
        Assert.Equal(2, kod);
        Assert.Contains("Bilinmeyen komut. Kullanım:", cikti);
    }

    [Fact]
    public void Oz_test_ornek_defterleri_imzalar_denetler_ve_paketler()
    {
        // The self-test runs here without a TSA address or --ec, unlike the in-process mock test.
        var kaynak = OrnekDefter.AyKlasoru(Path.Combine(_klasor, "ornek"));

        var (kod, cikti) = Calistir("--oz-test", kaynak, Path.Combine(_klasor, "imzali"));

        Assert.True(kod == 0, cikti);
        Assert.Contains("SONUÇ: TÜM TESTLER GEÇTİ", cikti);
    }
}
