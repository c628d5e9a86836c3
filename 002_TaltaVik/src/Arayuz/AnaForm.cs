/*
 * Runs the main window's one-click monthly filing. Baslat checks the chosen companies, months and
 * steps, asks for confirmation and a signer, builds one AkisSatiri per company and month, and
 * hands the work to Calistir. AkisGarbebexHazirlik runs a bulk pre-check, then creates the ledger in
 * the accounting software company by company, and reports each failure through a callback.
 * AkisGibGonderIndir groups the rows into one month chain per company and period. It submits a
 * month through AyiGonder only after the month before it has finished processing, and polls in
 * timed rounds. Step outcomes are written into each row's Adim slots and passed to the status
 * helpers.
 */
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    private readonly Ayarlar _ayarlar = Ayarlar.Yukle();
    /// <summary>
    /// Stays null until a connection is made; Baslat refuses to start while it is null.
    /// </summary>
    private GarbebexIstemci? _garbebex;
    private Sozlesme? _garbebexSozlesme;
    private CancellationTokenSource? _iptal;
    /// <summary>
    /// Holds the AySonucu results of the most recent preparation run.
    /// </summary>
    private readonly List<Defter.AySonucu> _sonHazirlanan = [];

    // Bağlantı
    private readonly TextBox _musteriNo = new(), _kullanici = new(), _parola = new() { UseSystemPasswordChar = true };
    private readonly CheckBox _hatirla = new() { Text = "Hatırla", AutoSize = true };
    // Seçim
    private readonly NumericUpDown _yil = new() { Minimum = 2000, Maximum = 2100 };
    private readonly ComboBox _ay = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _ayBitis = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    // İşlem
    private readonly Button _baglan = new();
    private readonly ComboBox _sertifika = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly RadioButton _depo = new() { Text = "Windows sertifika deposu", AutoSize = true }, _kart = new() { Text = "Akıllı kart (PKCS#11)", AutoSize = true };
    private readonly CheckBox _adim1 = new(), _adim2 = new(), _adim3 = new(), _adim4 = new();
    private readonly Button _baslat = new(), _iptalBtn = new();
    private readonly ToolTip _ipucu = new();
    private readonly RichTextBox _log = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly Label _uyari = new() { Dock = DockStyle.Top, Height = 30, Padding = new Padding(16, 0, 16, 0), TextAlign = ContentAlignment.MiddleLeft, Visible = false };
    private readonly ToolStripStatusLabel _lisansDurumu = new(), _imzaDurumu = new(), _durumYazi = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripProgressBar _ilerleme = new() { Style = ProgressBarStyle.Marquee };

    private Imza.OturumImzaci? _imzaOturumu;

    private readonly DataGridView _tablo = new();
    private readonly List<TSatir> _satirlar = [];
    private List<TNot> _notlar = [];
    private DateTime? _sonKontrolZamani;

    private readonly Label _altBaslik = new();
    private readonly Rozet _rGarbebex = new(), _rImza = new(), _rGib = new();
    private readonly Panel _girisSatiri = new();
    private readonly TextBox _ara = new();
    private readonly Segment _suzgec = new(), _yilSec = new(), _adimSec = new();
    private readonly OzetKart[] _ozet = new OzetKart[5];
    private readonly Label _seciliSayi = new();
    private readonly ListView _notListesi = new();
    private readonly Label _notBaslik = new();
    private readonly Panel _logPanel = new(), _gosterge = new();
    private readonly Button _disaAktar = new(), _gunluk = new(), _ayarBtn = new();
    private Bitmap? _metal;

    private readonly Button _kontrol = new();
    private List<KSatir>? _sonKontrol;

    /// <summary>
    /// Shown to the user to explain which of the two checks reports which kind of voucher error.
    /// </summary>
    private const string FisNotu = "Not: Fiş hataları iki yerde yakalanır: belge türü / evrak no / tarih eksik, birden fazla belge vb. " +
        "Garbebex'da defter oluşturulurken (\"Fiş hatalarını Garbebex'da dene\"); tek satırlı fiş, borç-alacak eşitsizliği vb. " +
        "defter içeriği doğrulanırken (\"Defter içeriğini Garbebex'da doğrula\"). Seçilmeyen kontrolün hataları raporda görünmez.";

    /// <summary>
    /// The end month can never fall before the start month: with Ay = 3 and month 2 picked in
    /// _ayBitis (index 1), Math.Max(3, 2) gives 3, so only one month is processed.
    /// </summary>
    private int AyBitis => Math.Max(Ay, _ayBitis.SelectedIndex + 1);

    // --- Tek Tuşla ---
    // Seçilen adımlar seçilen şirket ve aylarda çalıştırılır; sorunlu şirket akışta atlanır,
    // sonunda her şirketin her adımı için rapor gösterilir.
    internal async Task Baslat()
    {
        var secili = SeciliSirketler();
        if (secili.Count == 0 || _garbebex == null)
        {
            Log.Uyari("Önce Garbebex'ya bağlanıp şirket seçin.");
            return;
        }
        // The checkbox states are read once here, and the lambdas below capture these copies, so
        // toggling a box during the run has no effect.
        bool a1 = _adim1.Checked, a2 = _adim2.Checked, a3 = _adim3.Checked, a4 = _adim4.Checked;
        if (!(a1 || a2 || a3 || a4)) { Log.Uyari("En az bir adım işaretleyin."); return; }
        // Step 3 is refused up front when direct submission is off in the settings, before any
        // confirmation or signer prompt.
        if (a3 && !_ayarlar.GibGonderimEtkin)
        {
            MessageBox.Show("3. adım için GİB'e doğrudan gönderim açık olmalı (Araçlar → Ayarlar).\n" +
                "Ya açın ya da 3. adımın işaretini kaldırın.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        int yil = Yil;
        // Builds the inclusive month range; start 3 and end 5 give Range(3, 3), which is 3, 4, 5.
        var aylar = Enumerable.Range(Ay, AyBitis - Ay + 1).ToList();
        var adimlar = string.Join(" → ", new (bool Sec, string Ad)[] {
            (a1, "1 Garbebex Hazırlık"), (a2, "2 Defter Oluştur"), (a3, "3 GİB Gönder + Berat İndir"),
            (a4, "4 Garbebex'ya Yaz") }.Where(x => x.Sec).Select(x => x.Ad));
        // One month shows as "03/" plus the year; a range shows first and last, such as "03–05/"
        // plus the year.
        var donem = aylar.Count <= 1 ? $"{aylar[0]:00}/{yil}" : $"{aylar[0]:00}–{aylar[^1]:00}/{yil}";
        if (MessageBox.Show(this, $"Adımlar: {adimlar}\nDönem: {donem}\nŞirket: {secili.Count}\n\n" +
            (a1 ? "Önce tüm şirketlerde 1. adım yapılır; fiş hatası olanlar hemen listelenir ve size sorulur.\n" : "") +
            "Sorunlu şirketler otomatik atlanır, diğerleri devam eder. Sonunda her şirketin " +
            "her adımı için rapor gösterilir." + (a1 ? "\n\n1. adım Garbebex'da fişleri numaralar ve dönemi kilitler." : "") +
            (a3 ? "\n3. adımda gönderilen berat geri alınamaz." : "") + "\n\nBaşlatılsın mı?",
            "Tek tuşla çalıştır", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        Imza.IImzaci? imzaci = null;
        // A signer is needed only for steps 2 and 3; if ImzaciAl returns null, the whole run is
        // abandoned before anything starts.
        if (a2 || a3) { imzaci = ImzaciAl(); if (imzaci == null) return; }

        // One row per company per month, so every later step writes its result into the same
        // AkisSatiri objects.
        var satirlar = secili.SelectMany(s => aylar.Select(ay =>
            new AkisSatiri(s, ay))).ToList();
        var ist = new Istek(aylar, satirlar, secili, [], this, a1, yil, a2, a3, a4, imzaci!, donem);
        await Calistir("Tek tuşla işlem", async (ilerleme, iptal) =>
        {
            // Step 1 runs month by month in order; a company dropped in one month (Istek.Dusur)
            // is left out of every later month.
            if (a1) foreach (var dAy in aylar)
                    await AkisGarbebexHazirlik(ist.Dusmeyenler(dAy), yil, dAy, ist.AkisSatiriBul, ist.Dusur, ilerleme, iptal);
            if (ist.Dustu.Count > 0 && (a2 || a3 || a4) && !AkisRaporu(satirlar.Where(ist.SorunluMu).ToList(), "Fiş hatası olan şirketler",
                "Bu şirketler 1. adımda takıldı ve sonraki adımlarda atlanacak. Diğer şirketlerle devam edilsin mi?", soru: true)) return;
            if (a2) await AkisDefterOlustur(ist, ilerleme, iptal);
            // Step 3 gets only the rows of companies not dropped by then.
            if (a3) await AkisGibGonderIndir(satirlar.Where(ist.DusmediMi).ToList(), yil, imzaci!, ilerleme, iptal);
            // Step 4 runs for the months whose GİB-approved berats are all in the month folder.
            if (a4) foreach (var x in satirlar.Where(x => BeratlarIndi(DefterIsleyici.AyKlasoru(_ayarlar.CiktiKlasoru, x.S, yil, x.Ay))))
            {
                try { x.Adim[4] = await AkisLucayaYaz(x.S, yil, x.Ay, ilerleme); }
                catch (EDefterHatasi h) { x.Adim[4] = "✖ " + h.Message; Log.Hata($"{x.S.KisaAd} {x.Ay:00}/{yil}: {h.Message}"); }
                AdimSonucu(x.S, x.Ay, x.Adim[4], HTur.Tamam, "Garbebex'ya yazıldı.");
            }
            AkisRaporu(satirlar, "Tek tuşla işlem raporu", $"Dönem: {donem} · Adımlar: {adimlar}\n" +
                $"{satirlar.Count(ist.SorunsuzMu)}/{satirlar.Count} şirket-ay sorunsuz.", soru: false);
        });
        TakipKaydet();
    }

    // 2. adım: düşmeyen her şirket-ay için önce GİB'de bu ayın beratı var mı diye bakılır; yoksa
    // defter Garbebex'dan alınıp imzalanır ve paketlenir. Sonuç satırın "2" adımına yazılır.
    private async Task AkisDefterOlustur(Istek ist, IProgress<string> ilerleme, CancellationToken iptal)
    {
        var gib = new Gib.GibIstemci(ist.Imzaci);
        var zaman = !_ayarlar.ZamanDamgasiKullan ? null : _ayarlar.ZamanDamgasiKaynagi == ZamanDamgasiKaynagi.OzelSunucu
            ? Imza.ZamanDamgasi.Ozel(_ayarlar.OzelZamanDamgasiUrl) : Imza.ZamanDamgasi.GarbebexMerkezi(() => _garbebex!.Token);
        var isleyici = new DefterIsleyici(_garbebex!, ist.Imzaci, zaman, _ayarlar);
        _sonHazirlanan.Clear();
        // Satirlar is read lazily, so a month dropped here also leaves out the company's later months.
        foreach (var x in ist.Satirlar.Where(ist.DusmediMi))
        {
            iptal.ThrowIfCancellationRequested();
            if (await GibdeVarMi(gib, x.S, ist.Yil, x.Ay, iptal) is { } atla)
            { x.Adim[2] = "– " + atla; SirketDurumu(x.S, $"{x.Ay:00}: {atla}"); Log.Uyari($"{x.S.KisaAd} {x.Ay:00}/{ist.Yil}: {atla}"); continue; }
            try
            {
                var sonuc = await isleyici.Hazirla(x.S, ist.Yil, x.Ay, ilerleme, iptal);
                _sonHazirlanan.Add(sonuc);
                x.Adim[2] = $"✔ {sonuc.GibPaketleri.Count} paket hazır";
                AdimSonucu(x.S, x.Ay, x.Adim[2], HTur.Gib, "Defter imzalandı; GİB'e gönderilecek.");
            }
            catch (EDefterHatasi h)
            {
                ist.Dusur(x.S, x.Ay, 2, "✖ " + h.Message);
                Log.Hata($"{x.S.KisaAd} {x.Ay:00}/{ist.Yil}: {h.Message}");
            }
        }
    }

    // 1. adım (Garbebex hazırlığı): seçili şirketler için önce toplu kontrol yapılır, ardından
    // her şirkette sırayla Garbebex'da defter oluşturulur. Sonuç satırın "1" adımına yazılır.
    private async Task AkisGarbebexHazirlik(List<Sirket> aktif, int yil, int ay,
        Func<Sirket, int, AkisSatiri> satir, Action<Sirket, int, int, string> dusur,
        IProgress<string> ilerleme, CancellationToken iptal)
    {
        if (aktif.Count == 0) return;
        // The bulk pre-check covers every company at once, before any ledger is created, so its
        // findings can be filtered per company below.
        var bulgular = await OnKontrol.DefterOlusturma(aktif, yil, ay, _garbebex!, ilerleme, iptal);
        foreach (var s in aktif)
        {
            iptal.ThrowIfCancellationRequested();
            var sirketBulgulari = bulgular.Where(b => b.Anahtar == s.Kimlik).ToList();
            var engel = sirketBulgulari.FirstOrDefault(b => b.Seviye == Defter.KontrolSeviye.Engel);
            // An Engel finding with code "HAZIR" means the ledger already exists; creation is
            // skipped and the step counts as done.
            if (engel?.Kod == "HAZIR")
            { satir(s, ay).Adim[1] = "✔ zaten var"; continue; }
            // Warnings are logged, except those that start with "Önceki ayın"; an Engel finding
            // still drops the company.
            foreach (var ub in sirketBulgulari.Where(b => b.Seviye == Defter.KontrolSeviye.Uyari
                && !b.Mesaj.StartsWith("Önceki ayın")))
                Log.Uyari($"{s.KisaAd} {ay:00}/{yil}: {ub.Mesaj}");
            if (engel != null) { dusur(s, ay, 1, "⛔ " + engel.Mesaj); continue; }
            SirketDurumu(s, $"{ay:00}: Garbebex defteri oluşturuyor...");
            try
            {
                await _garbebex!.DefterOlusturVeBekle(s.DonemId, yil, ay,
                    m => ilerleme.Report($"{s.KisaAd} {ay:00}/{yil}: Garbebex defteri oluşturuyor... {m}"), iptal);
                satir(s, ay).Adim[1] = "✔ oluşturuldu";
                AyDurumu(s, ay, HTur.Imzala, "Garbebex'da defter oluşturuldu; imzalanacak.");
                Log.Basari($"{s.KisaAd} {ay:00}/{yil}: Garbebex'da defter oluşturuldu.");
            }
            catch (EDefterHatasi h)
            {
                // Strips the progress prefix from the error text before GarbebexHatasiniAcikla
                // interprets it.
                var aciklama = Defter.OnKontrol.GarbebexHatasiniAcikla(
                    h.Message.Replace("Garbebex defteri oluşturuyor...", "").Trim());
                // Folds the multi-line explanation into one line so it fits the row and status
                // text, while the log keeps the full version.
                dusur(s, ay, 1, "✖ " + aciklama.Replace("\n   → ", " → "));
                Log.Hata($"{s.KisaAd} {ay:00}/{yil}: {aciklama}");
            }
        }
    }

    // GİB'e gidecek paketler: "GIB-" ile başlamayan, türü gönderilecek türlerden olan ve
    // henüz gönderilmemiş ya da reddedilmemiş paketler.
    private static bool GonderilecekPaket(string f)
    {
        var dosya = Path.GetFileName(f);
        var tur = Dogrulama.DefterTuruYardimci.DosyaAdindan(f);
        // A package is sent only if it is not an approved "GIB-" file and its type, taken from the
        // file name, is one of YB, KB, DR or EB.
        var gidecek = !dosya.StartsWith("GIB-")
            && tur is Dogrulama.DefterTuru.YB or Dogrulama.DefterTuru.KB or Dogrulama.DefterTuru.DR or Dogrulama.DefterTuru.EB;
        // Packages already marked as sent or rejected are filtered out, so a rerun never submits
        // them again.
        return gidecek
            && !Gib.GibKayit.GonderildiMi(f) && !Gib.GibKayit.ReddedildiMi(f);
    }

    // GİB'in "önceki döneme ait defter henüz bulunmamaktadır" reddini, Türkçe karakterler
    // ASCII'ye katlanarak tanır.
    internal static bool SiraReddi(string mesaj)
    {
        // Lowercasing with tr-TR maps 'İ' to 'i' and 'I' to 'ı' before folding, so "ÖNCEKİ DÖNEME
        // AİT" becomes "onceki doneme ait".
        var m = mesaj.ToLower(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))
            .Replace('ö', 'o').Replace('ü', 'u').Replace('ı', 'i').Replace('ş', 's').Replace('ç', 'c').Replace('ğ', 'g');
        return m.Contains("onceki doneme ait") && m.Contains("bulunmamaktadir");
    }

    // Gönderim sırası: önce KB, sonra YB, ardından diğerleri.
    internal static int GonderimSirasi(string yol) => Dogrulama.DefterTuruYardimci.DosyaAdindan(yol) switch
    {
        Dogrulama.DefterTuru.KB => 0,
        Dogrulama.DefterTuru.YB => 1,
        _ => 2,
    };

    // 3. adım: her şirketin ayları sırayla GİB'e gönderilir ve durumu sorgulanır; GİB bir ayı
    // işlerken o şirketin sonraki ayına geçilmez, belirli aralıklarla yeniden sorgulanır.
    private async Task AkisGibGonderIndir(List<AkisSatiri> satirlar, int yil, Imza.IImzaci imzaci,
        IProgress<string> ilerleme, CancellationToken iptal)
    {
        // One client, with one signer, serves every company and month in this run.
        var gib = new Gib.GibIstemci(imzaci);
        var hata = new Dictionary<AkisSatiri, string>();
        var bekleyen = new Dictionary<AkisSatiri, string>();
        var ayKlasorleri = new Dictionary<AkisSatiri, string>();
        var sadeceSorgu = new HashSet<AkisSatiri>(); // yalnız durumu sorgulanacak önceki aylar — gönderilmez
        var zincirler = new List<Queue<AkisSatiri>>();
        // Each group is one company period; its months become one queue, processed strictly in
        // month order.
        foreach (var grup in satirlar.GroupBy(x => (x.S.Kimlik, x.S.DonemId)))
        {
            var sirketAylari = grup.OrderBy(x => x.Ay).ToList();
            // Önceki ayın klasöründe beratı henüz indirilmemiş paket varsa o ay da zincirin
            // başına yalnız durum sorgusu için eklenir.
            if (sirketAylari[0].Ay > 1)
            {
                var onceki = new AkisSatiri(sirketAylari[0].S, sirketAylari[0].Ay - 1);
                var oncekiKlasor = Defter.DefterIsleyici.AyKlasoru(_ayarlar.CiktiKlasoru, onceki.S, yil, onceki.Ay);
                if (Directory.Exists(oncekiKlasor)
                    && BeratPaketleri(oncekiKlasor).Any(f => !Gib.GibKayit.BeratIndiMi(f)))
                {
                    sirketAylari.Insert(0, onceki);
                    sadeceSorgu.Add(onceki);
                }
            }
            foreach (var s in sirketAylari)
            {
                ayKlasorleri[s] = Defter.DefterIsleyici.AyKlasoru(_ayarlar.CiktiKlasoru, s.S, yil, s.Ay);
                Gib.GibKayit.EskiIsaretleriTasi(ayKlasorleri[s]);
            }
            // Once a chain is built, its months are visited only in queue order; the head must
            // finish before the next month is considered.
            zincirler.Add(new Queue<AkisSatiri>(sirketAylari));
        }

        // All sendable packages are gathered up front so the submission pre-check sees every one
        // before anything is sent.
        var tumPaketler = ayKlasorleri.Where(kv => Directory.Exists(kv.Value))
            .SelectMany(kv => Directory.GetFiles(kv.Value, "*.zip").Where(GonderilecekPaket)).ToList();
        // Engel findings are keyed by Anahtar, and AyiGonder looks them up by full file path, so
        // that key must match the paths returned by GetFiles.
        var engeller = OnKontrol.Gonderim(tumPaketler).Where(b => b.Seviye == Defter.KontrolSeviye.Engel)
            .ToDictionary(b => b.Anahtar, b => b.Mesaj);

        var gonderilenAy = new HashSet<AkisSatiri>(); // her ay en fazla bir kez gönderilir
        var yenidenGonderilen = new HashSet<string>();
        // Each round walks every chain as far as it can go; a month still processing blocks only
        // its own chain, and the others keep moving.
        for (int tur = 0; ; tur++)
        {
            int suren = 0;
            foreach (var q in zincirler)
            {
                while (q.Count > 0)
                {
                    iptal.ThrowIfCancellationRequested();
                    var s = q.Peek();
                    var klasor = ayKlasorleri[s];
                    // A missing month folder ends that chain's current month, and whatever is left
                    // of the queue goes to AkisHataDevam.
                    if (!Directory.Exists(klasor))
                    {
                        q.Dequeue();
                        if (q.Count > 0) AkisHataDevam(q, s);
                        break;
                    }
                    bool yalnizSorgu = sadeceSorgu.Contains(s); // yalnız durum sorgusu — gönderilmez
                    // Add returns false when the month was sent in an earlier round, so later
                    // rounds only poll its status.
                    if (!yalnizSorgu && gonderilenAy.Add(s))
                    {
                        var hataMesaj = await AyiGonder(gib, klasor, engeller, ilerleme, iptal);
                        if (hataMesaj != null)
                        {
                            hata[s] = hataMesaj;
                            q.Dequeue();
                            AkisHataDevam(q, s);
                            break;
                        }
                    }
                    // For months added only for a status check, yalnizSorgu is passed so the status
                    // query knows nothing was sent.
                    var (durum, mesaj) = await AyGibDurumu(gib, klasor, yalnizSorgu, yenidenGonderilen, ilerleme, iptal);
                    if (durum == AyGib.Bitti) q.Dequeue();
                    else if (durum == AyGib.Isleniyor) { suren++; break; } // sıradaki tur
                    else
                    {
                        hata[s] = mesaj;
                        q.Dequeue();
                        AkisHataDevam(q, s);
                        break;
                    }
                }
            }
            // The run stops when no chain is waiting or after round 120, which is at most 121
            // rounds with roughly 30 seconds between them.
            if (suren == 0 || tur >= 120) break;
            // The wait is split into one-second delays so cancellation takes effect within a
            // second and the countdown stays current.
            for (int sn = 30; sn > 0; sn--)
            {
                ilerleme.Report($"GİB {suren} şirketin sıradaki ayını işliyor; aylar sırayla gönderiliyor. " +
                    $"{sn} sn sonra tekrar sorgulanacak (İptal ile durdurabilirsiniz)...");
                await Task.Delay(1000, iptal);
            }
        }
        // Sırası gelmeden kalan ve hiç gönderilmemiş aylar bekleyen olarak raporlanır.
        foreach (var q in zincirler)
            foreach (var s in q.Skip(1))
                if (!gonderilenAy.Contains(s)) bekleyen[s] = $"Önceki ay GİB'de hâlâ işlendiği için henüz gönderilmedi; sonra yeniden başlatın.";
        foreach (var (s, klasor) in ayKlasorleri)
        {
            // Approved receipts are recognised by "GIB-" files of type KB and YB in the month
            // folder; only when both exist does the month count as done.
            bool kbIndi = Directory.Exists(klasor) && Directory.GetFiles(klasor, "GIB-*-KB-*.zip").Length > 0;
            bool ybIndi = Directory.Exists(klasor) && Directory.GetFiles(klasor, "GIB-*-YB-*.zip").Length > 0;
            // A waiting status is used only when the month has no recorded error; an error always
            // takes precedence.
            if (bekleyen.TryGetValue(s, out var beklemeNedeni) && !hata.ContainsKey(s))
            { s.Adim[3] = $"⏸ {beklemeNedeni}"; SirketDurumu(s.S, $"{s.Ay:00}: {s.Adim[3]}");
              AyDurumu(s.S, s.Ay, HTur.Bekliyor, beklemeNedeni); continue; }
            s.Adim[3] = hata.TryGetValue(s, out var m) ? "✖ " + m :
                kbIndi && ybIndi ? "✔ onaylı berat indi" :
                !Directory.Exists(klasor) ? "– klasör yok (2. adım yapılmamış)" :
                "⏳ GİB hâlâ işliyor; sonra yeniden çalıştırın";
            SirketDurumu(s.S, $"{s.Ay:00}: {s.Adim[3]}");
            // Passes the step text along with the follow-on status and message that apply once the
            // approved receipt has arrived.
            AdimSonucu(s.S, s.Ay, s.Adim[3], HTur.LucayaYaz,
                "GİB onaylı berat indi; Garbebex'ya yazılacak.");
        }

        // Takılan ayın zincirindeki sonraki aylar gönderilmez (GİB ayları sırayla kabul eder);
        // raporda bu nedenle gönderilmedikleri yazılır.
        void AkisHataDevam(Queue<AkisSatiri> q, AkisSatiri takilan)
        {
            while (q.Count > 0)
                hata[q.Dequeue()] = $"{takilan.Ay:00}. ay tamamlanamadığı için gönderilmedi (aylar sırayla gönderilir).";
        }
    }

    /// <summary>
    /// "HTTP 5" matches any 5xx status text from the server.
    /// </summary>
    internal static bool GeciciGibHatasi(string m) =>
        m.Contains("geçici sunucu hatası") || m.Contains("GİB sunucu hatası (HTTP 5");

    // Klasördeki, beratı beklenen (YB/KB) paketler.
    private static IEnumerable<string> BeratPaketleri(string klasor) =>
        Directory.GetFiles(klasor, "*.zip").Where(f => !Path.GetFileName(f).StartsWith("GIB-")
            && Dogrulama.DefterTuruYardimci.DosyaAdindan(f) is Dogrulama.DefterTuru.YB or Dogrulama.DefterTuru.KB);

    // Klasörde berat paketi var ve hepsinin GİB onaylı beratı inmiş mi?
    private static bool BeratlarIndi(string klasor) =>
        Directory.Exists(klasor) && BeratPaketleri(klasor).Any() && BeratPaketleri(klasor).All(Gib.GibKayit.BeratIndiMi);

    // Bir ayın gönderilecek paketlerini sırayla GİB'e gönderir; hata olursa açıklamasını döndürür.
    private static async Task<string?> AyiGonder(Gib.GibIstemci gib, string klasor, Dictionary<string, string> engeller,
        IProgress<string> ilerleme, CancellationToken iptal)
    {
        // Packages are sent KB first, then YB, then the rest, with ties broken by full path.
        foreach (var yol in Directory.GetFiles(klasor, "*.zip").Where(GonderilecekPaket)
            .OrderBy(GonderimSirasi).ThenBy(f => f))
        {
            iptal.ThrowIfCancellationRequested();
            var ad = Path.GetFileName(yol);
            // A package blocked by the pre-check stops the whole month, and its reason becomes the
            // month's error.
            if (engeller.TryGetValue(yol, out var engel)) return $"{ad}: {engel}";
            // DR packages skip the presence check; every other package is first looked up by its
            // PaketKimligi so it is not submitted twice.
            bool gibdeVar = !ad.Contains("-DR-")
                && await PaketGibdeMi(gib, Gib.GibIstemci.PaketKimligi(yol), iptal);
            if (gibdeVar)
            {
                // Marking it as sent excludes it from GonderilecekPaket in later rounds and runs.
                Gib.GibKayit.Gonderildi(yol, "GİB'de zaten vardı; yeniden gönderilmedi");
                Log.Uyari($"{ad}: GİB'de zaten var; yeniden gönderilmedi.");
                continue;
            }
            ilerleme.Report($"{ad} GİB'e gönderiliyor...");
            try
            {
                await gib.Gonder(yol, iptal);
            }
            catch (EDefterHatasi h) when (ad.Contains("-DR-"))
            {
                Gib.GibKayit.Reddedildi(yol, h.Message);
                Log.Detay($"{ad}: GİB defter raporunu kabul etmedi ({h.Message}); Garbebex da yok sayar.");
            }
            catch (EDefterHatasi h)
            {
                Log.Hata($"{ad}: {h.Message}");
                return $"{ad}: {h.Message}";
            }
        }
        return null;
    }
}
