/*
 * Runs a two-pass cleanup for the chosen companies and year. First, a read-only scan collects
 * months that exist in the accounting service but lack tax-authority approval. Next, a
 * checked-list dialog lets the user pick months, and a contiguity check rejects any choice that
 * leaves later months behind. Then the deletion pass walks each company's picked months newest
 * first, verifies each removal and archives the local folder and submission records. Both passes
 * run through Calistir with a progress reporter and cancellation token; a failure stops only the
 * affected group, and tracking is saved once at the end. The rest holds shared palette colours
 * and status cells.
 */
using System.Security.Cryptography.X509Certificates;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    // Garbebex'da e-defteri oluşmuş ama GİB'de onaylanmamış dönemleri bulup siler
    internal async Task SahipsizDefterleriTemizle()
    {
        // Without a token from an earlier connection nothing can be scanned or deleted, so the
        // method only warns and returns.
        if (_garbebex?.Token == null) { Log.Uyari("Önce Garbebex'ya bağlanın."); return; }
        var secili = SeciliSirketler();
        if (secili.Count == 0)
        {
            // An empty selection is not an error: after a Yes, every row in _satirlar is scanned;
            // any other answer ends the method.
            if (MessageBox.Show(this, "Şirket seçilmedi. Listedeki tüm şirketler taransın mı?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            secili = _satirlar.Select(x => x.S).ToList();
        }
        // Read once into a local so the scan, the summary text and the deletion pass all use the
        // same year.
        int yil = Yil;
        if (MessageBox.Show(this, $"{secili.Count} şirketin {yil} yılı taranacak: Garbebex'da e-defteri oluşmuş ama GİB'de onaylı olmayan aylar bulunacak " +
                            "(GİB'de hiç olmayanlar ve GİB'in reddettikleri). GİB'de onaylı ya da işlenen ay ve öncesi asla listelenmez.\n\n" +
                            "Tarama yalnızca okur; hiçbir şey silinmez. GİB'e sorulabilmesi için kart PIN'i bir kez istenir.\n" +
                            "Bulunanlar listelenir; silme ancak siz listeden seçip ayrıca onaylarsanız yapılır.",
                            "Garbebex'daki sahipsiz defterler", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
        // A null signer ends the method before any scan; otherwise the scan lambda takes over the
        // signer and disposes it through its using block.
        var imzaci = ImzaciAl();
        if (imzaci == null) return;

        // Both lists are filled inside the scan lambda and read after it returns: adaylar holds
        // found months, taranamayanlar one line per company whose scan threw EDefterHatasi.
        var adaylar = new List<SahipsizAy>();
        var taranamayanlar = new List<string>();
        await Calistir("Sahipsiz defter taraması", async (ilerleme, iptal) =>
        {
            using (imzaci)
            {
                var gib = new GibIstemci(imzaci);
                foreach (var s in secili)
                {
                    // Each company is wrapped separately, so an EDefterHatasi records only that
                    // company in taranamayanlar and the loop moves on; other exception types are
                    // not caught here.
                    try
                    {
                        // SahipsizTara returns the found months plus an optional note; a non-null
                        // note is logged as the month at and before which nothing is deleted.
                        var (bulunan, gibNotu) = await SahipsizTara(_garbebex, _ayarlar, gib, s, yil, ilerleme, iptal);
                        adaylar.AddRange(bulunan);
                        if (gibNotu != null) Log.Detay($"{s.KisaAd}: tarama {gibNotu} — bu ay ve öncesi silinmez.");
                    }
                    catch (EDefterHatasi e) { taranamayanlar.Add($"{s.KisaAd}: {e.Message}"); Log.Hata($"{s.KisaAd}: tarama yapılamadı: {e.Message}"); }
                }
                Log.Bilgi($"Tarama bitti: {adaylar.Count} sahipsiz ay bulundu.");
            }
        });
        // With no candidates the user gets a notice, listing unscannable companies if there were
        // any, and no dialog or deletion follows.
        if (adaylar.Count == 0)
        {
            MessageBox.Show(this, "Garbebex'da klasörde ve GİB'de karşılığı olmayan e-defter kaydı bulunamadı." +
                (taranamayanlar.Count > 0 ? "\n\nTaranamayan şirketler:\n" + string.Join("\n", taranamayanlar) : ""), Text);
            return;
        }

        // Both null (dialog cancelled) and an empty checked list end here without deleting
        // anything.
        var silinecek = SilinecekleriSec(adaylar);
        if (silinecek == null || silinecek.Count == 0) return;
        // One bullet per KisaAd with its months sorted ascending before AyAraligi; for example,
        // chosen months 12, 10, 11 reach it as 10, 11, 12.
        string ozet = string.Join("\n", silinecek.GroupBy(x => x.S.KisaAd)
            .Select(g => "• " + g.Key + ": " + AyAraligi(g.Select(x => x.Ay).OrderBy(a => a).ToList())));
        // The default button is No (Button2), so pressing Enter does not delete; the archive
        // sentence is added only if at least one chosen month is Reddedilmis.
        if (MessageBox.Show(this, $"Garbebex'dan {silinecek.Count} aylık e-defter kaydı silinecek:\n\n{ozet}\n\n" +
                            "Bu işlem Garbebex'da geri alınamaz. Fişleriniz silinmez; bu aylar Garbebex'da yeniden oluşturulabilir (Başlat → 1. adım).\n" +
                            (silinecek.Any(x => x.Reddedilmis) ? "GİB'in reddettiği ayların imzalı klasörleri çıktı klasöründeki _arsiv altına taşınır; bu aylar yeniden imzalanmalıdır.\n" : "") +
                            "\nSilinsin mi?",
            "Garbebex'dan sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        await Calistir("Garbebex'dan defter silme", async (ilerleme, iptal) =>
        {
            // Grouped by the same S.Kimlik and S.DonemId key that SecimKesintisizMi checks, so
            // each group is a contiguous tail of that company's candidate months.
            foreach (var grup in silinecek.GroupBy(x => (x.S.Kimlik, x.S.DonemId)))
            {
                // Newest first, matching the rule that a chosen month needs every later candidate
                // chosen; for example, chosen 10, 11, 12 are deleted as 12, 11, 10.
                foreach (var a in grup.OrderByDescending(x => x.Ay))
                {
                    // Checked before each month's delete call; a cancellation throw leaves the
                    // whole lambda, and TakipKaydet after it still saves the months deleted so far.
                    iptal.ThrowIfCancellationRequested();
                    ilerleme.Report($"{a.S.KisaAd} {a.Ay:00}/{yil}: Garbebex'dan siliniyor...");
                    try
                    {
                        await _garbebex.DefterSil(a.S.DonemId, yil, a.Ay, false);
                        // Silmenin gerçekten gerçekleştiğini doğrula
                        var kalan = await _garbebex.AyinParcalari(a.S.DonemId, yil, a.Ay);
                        // If parts still come back, break leaves this group's older months
                        // untouched while later groups still run, and this month is neither
                        // archived nor marked.
                        if (kalan.Count > 0) { Log.Hata($"{a.S.KisaAd} {a.Ay:00}/{yil}: Garbebex silindi dedi ama kayıt hâlâ görünüyor; bu şirkette durduruldu."); break; }
                        Log.Basari($"{a.S.KisaAd} {a.Ay:00}/{yil}: Garbebex'daki e-defter kaydı silindi.");
                        // Runs only after the removal was verified; AyiArsivle turns its own
                        // failures into warnings, so the loop is not stopped by them.
                        AyiArsivle(_ayarlar, a.S, yil, a.Ay);
                        // The month's cell is reset to HTur.Olustur so it shows as to be rebuilt
                        // in the accounting service.
                        AyDurumu(a.S, a.Ay, HTur.Olustur, "Garbebex'daki sahipsiz e-defter kaydı silindi; Garbebex'da yeniden oluşturulacak.");
                    }
                    catch (EDefterHatasi e)
                    {
                        // A failed delete also breaks out of this group, leaving the older months
                        // in place as the logged message says; other groups still run.
                        Log.Hata($"{a.S.KisaAd} {a.Ay:00}/{yil}: Garbebex silmedi: {e.Message}. Bu şirketin önceki ayları da silinmedi.");
                        break;
                    }
                }
            }
        });
        // Saved once after all groups, including when some groups stopped early or the run ended
        // with a cancellation or an error.
        TakipKaydet();
    }

    /// <summary>
    /// Silinen ayın eski defter klasörü arşivlenir. Gönderim kayıtları da arşivlenir ki yeni paketler
    /// yeniden gönderilebilsin. Best-effort.
    /// </summary>
    internal static string? AyiArsivle(Ayarlar ayarlar, Sirket s, int yil, int ay)
    {
        // Stays null unless a non-empty folder is moved, so the caller gets a path only when
        // something was archived.
        string? hedef = null;
        try
        {
            // A folder with any entry is moved to the archive, an empty one is deleted, and a
            // missing one is left alone.
            string ayKlasoru = DefterIsleyici.AyKlasoru(ayarlar.CiktiKlasoru, s, yil, ay);
            if (Directory.Exists(ayKlasoru) && Directory.EnumerateFileSystemEntries(ayKlasoru).Any())
            {
                // donemKlasoru is the name of the month folder's parent directory, reused under
                // _arsiv and the company's Kimlik so archived months keep that grouping.
                string donemKlasoru = Path.GetFileName(Path.GetDirectoryName(ayKlasoru)!)!;
                // The timestamp suffix keeps repeated deletions of the same month apart; month 3
                // becomes 03-silindi- followed by the local time to the second.
                string yer = Path.Combine(ayarlar.CiktiKlasoru, "_arsiv", s.Kimlik, donemKlasoru, $"{ay:00}-silindi-{DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.CreateDirectory(Path.GetDirectoryName(yer)!);
                // Every file, subfolders included, has its attributes set to Normal before the
                // folder is moved.
                foreach (string dosya in Directory.GetFiles(ayKlasoru, "*", SearchOption.AllDirectories))
                    File.SetAttributes(dosya, FileAttributes.Normal);
                Directory.Move(ayKlasoru, yer);
                hedef = yer;
                Log.Bilgi($"{s.KisaAd} {ay:00}/{yil}: eski defter klasörü arşive taşındı: {hedef}");
            }
            else if (Directory.Exists(ayKlasoru)) Directory.Delete(ayKlasoru);
            // Submission records are archived even when no folder existed; the count is logged
            // only when it is positive.
            int gonderim = GibKayit.AyKayitlariniArsivle(s.Kimlik, yil, ay);
            if (gonderim > 0) Log.Detay($"{s.KisaAd} {ay:00}/{yil}: {gonderim} gönderim kaydı arşivlendi (yeni paketler yeniden gönderilebilsin diye).");
        }
        catch (Exception e)
        {
            // Any exception from the folder or record steps becomes a warning rather than
            // propagating, so the caller's deletion loop keeps going.
            Log.Uyari($"{s.KisaAd} {ay:00}/{yil}: Garbebex'dan silindi ama eski klasör/kayıt arşive taşınamadı: {e.Message}. " +
                      "Yeniden oluşturmadan önce bu ayın klasörünü elle başka yere taşıyın.");
        }
        return hedef;
    }

    /// <summary>Bulunan ayları onay işaretli listede gösterir; kullanıcı istemediklerini işaretten çıkarır. Vazgeçilince null.</summary>
    private List<SahipsizAy>? SilinecekleriSec(List<SahipsizAy> adaylar)
    {
        // The dialog is disposed on return; its answer travels out through sonuc, which only the
        // delete button's handler sets.
        using var f = new Form
        {
            Text = "Garbebex'daki sahipsiz e-defter kayıtları",
            StartPosition = FormStartPosition.CenterParent,
            Font = Font,
            Size = new Size(900, 520),
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White
        };
        var not = new Label
        {
            Dock = DockStyle.Top,
            Height = 76,
            Padding = new Padding(12, 10, 12, 0),
            ForeColor = YaziAna,
            Text = "Bu aylar Garbebex'da oluşturulmuş ama GİB'de onaylı değil: ya GİB'de hiç yok (klasörde imzalı dosya da yok) ya da GİB reddetmiş (kırmızı satırlar).\n" +
                   "Reddedilen aylar kendiliğinden işaretlenmez; silerseniz imzalı klasörleri arşive (_arsiv) taşınır, sonra Garbebex'da yeniden oluşturulup imzalanmalıdır.\n" +
                   "Garbebex yalnızca son ayı silebildiği için bir şirkette bir ayı işaretlerseniz ondan sonraki ayları da işaretlemelisiniz.",
        };
        var lv = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            BorderStyle = BorderStyle.None,
        };
        lv.Columns.Add("Şirket", 200);
        lv.Columns.Add("Ay", 60);
        lv.Columns.Add("Parça", 50);
        lv.Columns.Add("Durum", 560);
        // Rows are sorted by short name and then newest month first, the same order in which
        // deletion later runs.
        foreach (var a in adaylar.OrderBy(x => x.S.KisaAd).ThenByDescending(x => x.Ay))
            lv.Items.Add(new ListViewItem(new[] { a.S.KisaAd, $"{a.Ay:00}/{Yil}", a.Parca.ToString(), a.Aciklama })
            {
                // Every row carries its SahipsizAy here, which is what lets the click handler cast
                // Tag back without a null check.
                Tag = a,
                // Reddedilenler kendiliğinden işaretlenmez
                Checked = !a.Reddedilmis,
                ToolTipText = a.Aciklama,
                ForeColor = a.Reddedilmis ? Color.FromArgb(0xB7, 0x1C, 0x1C) : YaziAna,
            });
        lv.ShowItemToolTips = true;
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 10, 10, 0), BackColor = Zemin2 };
        var sil = new Button();
        Dugmele(sil, "Seçilenleri Garbebex'dan sil…", true);
        var iptal = new Button { DialogResult = DialogResult.Cancel };
        Dugmele(iptal, "Vazgeç", false);
        alt.Controls.AddRange(new Control[] { sil, iptal });
        // Docking follows add order: lv (Fill) is added first, so the Top label and Bottom panel
        // added after it claim their edges and the list takes the rest.
        f.Controls.Add(lv);
        f.Controls.Add(not);
        f.Controls.Add(alt);
        // Escape closes with Cancel through CancelButton, and the Vazgeç button's own DialogResult
        // does the same on click.
        f.CancelButton = iptal;
        List<SahipsizAy>? sonuc = null;
        // The delete button has no DialogResult, so a rejected selection keeps the dialog open;
        // only a selection that passes SecimKesintisizMi sets sonuc and closes with OK.
        sil.Click += (_, _) =>
        {
            var secilen = lv.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (SahipsizAy)i.Tag!).ToList();
            string? hata = SecimKesintisizMi(adaylar, secilen);
            if (hata != null) { MessageBox.Show(f, hata, f.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            sonuc = secilen;
            f.DialogResult = DialogResult.OK;
        };
        // Any other close, such as Escape or the title bar, yields null.
        return f.ShowDialog(this) == DialogResult.OK ? sonuc : null;
    }

    /// <summary>
    /// Garbebex silme işlemi son ayları geri alır; her şirkette en küçük seçilen ayın ondan sonraki tüm ayları da seçili olmalı.
    /// Sorun yoksa null, varsa kullanıcıya gösterilecek açıklama döner (saf: MessageBox yok, test edilebilir).
    /// </summary>
    internal static string? SecimKesintisizMi(List<SahipsizAy> adaylar, List<SahipsizAy> secilen)
    {
        // Groups without a chosen month are skipped, and only the first failing group's message is
        // returned.
        foreach (var g in adaylar.GroupBy(x => (x.S.Kimlik, x.S.DonemId)))
        {
            var sec = secilen.Where(x => x.S.Kimlik == g.Key.Kimlik && x.S.DonemId == g.Key.DonemId).Select(x => x.Ay).ToHashSet();
            if (sec.Count == 0) continue;
            int enKucuk = sec.Min();
            // eksikAylar holds candidate months after the smallest chosen one that were left
            // unchecked; with candidates 9 to 12 and 10 and 12 chosen, enKucuk is 10 and eksikAylar
            // is [11], so the selection is rejected.
            var eksikAylar = g.Where(x => x.Ay > enKucuk && !sec.Contains(x.Ay)).Select(x => x.Ay).OrderBy(a => a).ToList();
            if (eksikAylar.Count > 0)
                return $"{g.First().S.KisaAd}: {enKucuk:00}. ayı silmek için ondan sonraki {AyAraligi(eksikAylar)} ayları da seçilmeli (Garbebex yalnızca son ayı siler).";
        }
        // Null also covers an empty selection, since every group is then skipped.
        return null;
    }

    /// <summary>
    /// Palette shared across the form; some entries come from Tema and the rest are fixed values.
    /// </summary>
    internal static readonly Color Zemin2 = Color.FromArgb(0xF4, 0xF6, 0xF8);
    internal static readonly Color CizgiKoyu = Color.FromArgb(0xC3, 0xCB, 0xD3);
    internal static readonly Color YaziAna = Tema.Yazi;
    internal static readonly Color YaziIkinci = Tema.Soluk;
    internal static readonly Color YaziSoluk = Color.FromArgb(0x96, 0xA0, 0xAE);
    private static readonly Color SeciliZemin = Tema.Secili;
    private static readonly Color CiftZemin = Color.FromArgb(0xFA, 0xFB, 0xFC);

    // durum simgesi: (metin, zemin, yazı, açıklama)
    internal static readonly (string Etiket, Color Arka, Color Yazi, string Ad)[] Turler =
    {
        ("✓", Color.FromArgb(0xE6, 0xF4, 0xEA), Color.FromArgb(0x1E, 0x6B, 0x3A), "Tamam"),
        ("L", Color.FromArgb(0xE8, 0xF0, 0xFB), Color.FromArgb(0x1F, 0x4E, 0x8C), "Garbebex'ya yazılacak"),
        ("G", Color.FromArgb(0xFF, 0xF4, 0xDE), Color.FromArgb(0x8A, 0x5A, 0x00), "GİB'e gönderilecek / işliyor"),
        ("İ", Color.FromArgb(0xF0, 0xF1, 0xF3), Color.FromArgb(0x4B, 0x55, 0x63), "İmzalanacak"),
        ("D", Color.FromArgb(0xF0, 0xF1, 0xF3), Color.FromArgb(0x4B, 0x55, 0x63), "Garbebex'da oluşturulacak"),
        ("1", Color.FromArgb(0xFD, 0xE8, 0xE8), Color.FromArgb(0xA6, 0x1B, 0x1B), "Hata (alttaki not)"),
        ("Y", Color.FromArgb(0xEF, 0xEB, 0xFA), Color.FromArgb(0x4C, 0x3A, 0x8F), "Başka imza"),
        ("–", Color.FromArgb(0xF5, 0xF6, 0xF7), Color.FromArgb(0x9A, 0xA5, 0xB1), "Önceki ay bekleniyor"),
        ("·", Color.White, Color.FromArgb(0xB8, 0xBE, 0xC6), "Kontrol edilmedi"),
    };

    /// <summary>
    /// Maps stage labels to short labels; several stages share the same short label.
    /// </summary>
    private static readonly Dictionary<string, string> AsamaKisa = new()
    {
        ["1. Garbebex Hazırlık"] = "Garbebex", ["Kontrol"] = "Garbebex", ["2. Defter Oluştur"] = "Defter",
        ["3. GİB"] = "GİB", ["GİB Portal"] = "GİB", ["4. Garbebex'ya Yaz"] = "Garbebex'ya yaz",
    };

    /// <summary>
    /// BosHucre uses the same dot and text as the last Turler entry, while DonemDisiHucre has an
    /// empty symbol.
    /// </summary>
    internal static readonly Hucre BosHucre = new(HTur.Yok, "·", "Kontrol edilmedi", "");
    internal static readonly Hucre DonemDisiHucre = new(HTur.Yok, "", "Şirketin mali dönemi dışında", "");

    /// <summary>
    /// A status counts as not found when its code is 304 or its description contains "bulunamad" in
    /// any letter case.
    /// </summary>
    internal static bool BulunamadiMi(GibDurum d) => d.Kod == 304
        || d.Aciklama.Contains("bulunamad", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Builds a month-year picker at a fixed left position and the given top, showing MM.yyyy with
    /// up-down arrows instead of a calendar.
    /// </summary>
    internal static DateTimePicker AySecici(int y, DateTime v) => new DateTimePicker { Left = 140, Top = y, Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "MM.yyyy", ShowUpDown = true, Value = v };
}
