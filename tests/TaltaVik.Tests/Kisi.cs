using System.Windows.Forms;
using System.Diagnostics;
using TaltaVik.Arayuz;
using TaltaVik.Core;

namespace TaltaVik.Tests;

/// <summary>
/// Ana pencere testlerinin ortamı: ayarlar ve günlük geçici bir XDG_CONFIG_HOME altında. Mono sertifika
/// deposunun ve anahtar çiftlerinin klasörünü ilk kullanımda bir kez belirler (hangisi bu değişiklikten
/// önce kullanıldıysa eski klasörü kalır), bu yüzden PKCS#12 README'deki gibi certmgr ile hem sürecin
/// kendi kullanıcı deposuna hem geçici depoya alınır ve sonunda kendi deposundan silinir.
/// </summary>
public sealed class PencereOrtami : IDisposable
{
    public readonly string Klasor = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "taltavik-pencere-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? _eskiXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    /// <summary>certmgr'ın sürecin kendi deposuna eklediği sertifika ve anahtar çifti dosyaları.</summary>
    private readonly string[] _eklenen;

    public PencereOrtami()
    {
        var mono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
        string[] Dosyalar() => [.. new[] { "certs/My", "keypairs" }.Select(d => Path.Combine(mono, d)).Where(Directory.Exists).SelectMany(Directory.GetFiles)];
        Calistir("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout depo.key -out depo.crt -days 30 -subj \"/CN=Depo Muhur/C=TR\" " +
            "-addext keyUsage=critical,digitalSignature,nonRepudiation");
        Calistir("openssl", "pkcs12 -export -inkey depo.key -in depo.crt -out depo.p12 -passout pass:Gizli.1 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
        var once = Dosyalar();
        Calistir("certmgr", "-add -c -p Gizli.1 My depo.p12");
        _eklenen = [.. Dosyalar().Except(once)];
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Klasor, ".config"));
        Calistir("certmgr", "-add -c -p Gizli.1 My depo.p12");
    }

    public string Calistir(string dosya, string arg)
    {
        var bilgi = new ProcessStartInfo(dosya, arg) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Klasor };
        using var p = Process.Start(bilgi)!;
        var hata = p.StandardError.ReadToEndAsync();
        var cikti = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{dosya} {arg}: {cikti}{hata.Result}");
        return cikti;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _eskiXdg);
        foreach (var dosya in _eklenen) File.Delete(dosya);
        try { Directory.Delete(Klasor, true); } catch (IOException) { }
    }
}

/// <summary>Pencere kullanan sınıflar tek ortamı paylaşır: Mono deponun klasörünü süreçte bir kez belirler.</summary>
[CollectionDefinition(nameof(PencereOrtami))]
public sealed class PencereKoleksiyonu : ICollectionFixture<PencereOrtami>;

/// <summary>
/// Pencerelerin bir kişiye sorduklarını sırayla yanıtlar: açılan her kalıcı (modal) pencereye sıradaki
/// yanıt verilir, yanıtı kalmamışsa pencere Vazgeç'le kapatılır ve başlığı Beklenmeyen'e yazılır.
/// </summary>
internal sealed class Kisi : IDisposable
{
    private readonly Queue<Action<Form>> _yanitlar;
    private readonly HashSet<Form> _gorulen = [];
    private readonly System.Windows.Forms.Timer _saat = new() { Interval = 100 };
    public readonly List<string> Basliklar = [], Beklenmeyen = [];

    public Kisi(params Action<Form>[] yanitlar)
    {
        _yanitlar = new(yanitlar);
        _saat.Tick += (_, _) =>
        {
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !_gorulen.Contains(x));
            if (f is null) return;
            _gorulen.Add(f);
            Basliklar.Add(f.Text);
            // Yanıt pencerenin kendi ileti sırasında verilir: yanıtın açtığı pencere de yanıtlanabilsin.
            if (_yanitlar.Count > 0) { var yanit = _yanitlar.Dequeue(); f.BeginInvoke(new Action(() => yanit(f))); }
            else { Beklenmeyen.Add(f.Text); f.DialogResult = DialogResult.Cancel; }
        };
        _saat.Start();
    }

    public bool Bitti => _yanitlar.Count == 0;

    public static Action<Form> Sonuc(DialogResult r) => f => f.DialogResult = r;
    public static readonly Action<Form> Tamam = Sonuc(DialogResult.OK), Evet = Sonuc(DialogResult.Yes), Hayir = Sonuc(DialogResult.No);

    /// <summary>İlk metin kutusuna yazar ve varsayılan düğmeye basar (PIN penceresi).</summary>
    public static Action<Form> Yaz(string metin) => f => { Denetimler<TextBox>(f).First().Text = metin; ((Button)f.AcceptButton!).PerformClick(); };

    public static IEnumerable<T> Denetimler<T>(Control c) where T : Control =>
        c.Controls.Cast<Control>().SelectMany(x => Denetimler<T>(x).Prepend(x)).OfType<T>();

    public static void Bas(Form f, string dugme) => Denetimler<Button>(f).First(b => b.Text == dugme).PerformClick();

    public void Dispose() => _saat.Dispose();

    /// <summary>Pencerenin kendi denetimi (kişinin gördüğü tablo, yıl seçici).</summary>
    public static T Alan<T>(AnaForm f, string ad) =>
        (T)typeof(AnaForm).GetField(ad, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(f)!;

    /// <summary>Tabloda şirketin satırındaki onay kutusunu işaretler.</summary>
    public static Servis.Sirket Sec(AnaForm f, string kimlik)
    {
        var satir = Alan<DataGridView>(f, "_tablo").Rows.Cast<DataGridViewRow>().First(r => ((AnaForm.TSatir)r.Tag!).S.Kimlik == kimlik);
        satir.Cells[0].Value = true;
        return ((AnaForm.TSatir)satir.Tag!).S;
    }

    /// <summary>Pencerenin işini bekler; bu arada pencere iletilerini işler.</summary>
    public static void Bekle(Task is_)
    {
        for (var sure = Stopwatch.StartNew(); !is_.IsCompleted; Thread.Sleep(10))
        {
            Application.DoEvents();
            Assert.True(sure.Elapsed < TimeSpan.FromMinutes(2), "İş iki dakikada bitmedi.");
        }
        is_.GetAwaiter().GetResult();
    }

    public static T Bekle<T>(Task<T> is_) { Bekle((Task)is_); return is_.Result; }

    /// <summary>Kaydet/Aç penceresine dosyanın tam yolunu yazıp onaylar.</summary>
    public static Action<Form> Dosya(string yol) => f =>
    {
        Denetimler<ComboBox>(f).Last(c => c.GetType() == typeof(ComboBox)).Text = yol;
        ((Button)f.AcceptButton!).PerformClick();
    };

    /// <summary>Ayarları yazıp ana pencereyi açar ve taklit Garbebex'ya bağlar (parola hatırlanmış).</summary>
    public static AnaForm Pencere(string klasor, Action<Ayarlar>? ayar = null, int? yil = null)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var a = new Ayarlar { MusteriNo = 100001, KullaniciAdi = "muhasebe", ParolayiHatirla = true, Parola = "Taltavik.2026",
            CiktiKlasoru = Path.Combine(klasor, "cikti"), ImzaKaynagi = ImzaKaynagi.WindowsSertifikaDeposu, GibGonderimEtkin = true };
        ayar?.Invoke(a);
        a.Kaydet();
        var f = new AnaForm();
        if (yil is { } y) Alan<NumericUpDown>(f, "_yil").Value = y;
        f.Show();
        Bekle(f.BaglanDene());
        return f;
    }
}
