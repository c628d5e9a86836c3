/*
 * Turns GİB status answers for KB and YB packages into one stage result or one line per package,
 * writes and saves the control report, and runs a read-only package status query. In the query,
 * PaketSorguFormu collects the company, month range, parts and types. PaketAdlari expands them
 * into package names, and each name is asked of GibIstemci.Durum in turn. PaketDurumu then
 * classifies each answer. The same text and Regex rules for codes 304 and 305, processed,
 * processing and "silme gerek" appear in both GibYorumla and PaketDurumu, so a change to one
 * usually needs the same change in the other.
 */
using System.Text.RegularExpressions;
using TaltaVik.Core;
using TaltaVik.Gib;
using TaltaVik.Servis;
using TaltaVik.Sunucu.Sozlesme;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    /// <summary>
    /// İki ayrı paketin (KB ve YB) GİB cevaplarından tek cümleli aşama yorumu çıkarır. Gönderim beklenmiyorsa
    /// eksik paket henüz gönderilmemiş sayılır.
    /// </summary>
    internal static (KAsama Asama, string? Not) GibYorumla(List<(string Etiket, GibDurum? Durum, string? Hata)> s, bool beklenen)
    {
        // Shortens package names to their type. A name containing "-KB-" becomes "KB", one
        // containing "-YB-" becomes "YB", and any other name is kept whole, so a KB and a YB
        // package give "KB, YB".
        static string Liste(IEnumerable<string> o) => string.Join(", ", o.Select(p => p.Contains("-KB-") ? "KB" : p.Contains("-YB-") ? "YB" : p));
        var sorulamadi = s.Where(x => x.Hata is not null).ToList();
        // When every entry carries an error, the stage is stuck and shows the first error.
        if (sorulamadi.Count == s.Count) { // hepsinde hata (çevrimdışı vb.)
            return (new("GİB Portal", $"? GİB'e sorulamadı: {sorulamadi[0].Hata}", KSonuc.Takildi), null);
        }
        // Every package processed means the stage passed. The note warning against sending again
        // is returned only when no upload was expected.
        if (s.All(x => x.Durum?.Islendi == true))
        {
            return (new("GİB Portal", $"✔ GİB'de var — {Liste(s.Select(x => x.Etiket))} onaylı", KSonuc.Gecti), beklenen ? null : "GİB'de bu ayın beratı zaten var (Garbebex'nın programıyla gönderilmiş olabilir); yeniden göndermeyin.");
        }
        // A mix of processed and still-processing packages also counts as passed.
        if (s.All(x => x.Durum?.Islendi == true || x.Durum?.Isleniyor == true))
        {
            return (new("GİB Portal", "⏳ GİB'de var, işleniyor", KSonuc.Gecti), null);
        }
        // A rejection is the first entry whose status is neither processed nor processing, is not
        // code 305, and that GeciciGibDurumu does not call temporary. The result is a value tuple,
        // so when nothing matches, its Durum is null and the branch below is skipped.
        var reddedilen = s.FirstOrDefault(x => x.Durum is { } m && !m.Islendi && !m.Isleniyor && m.Kod != 305 && !GeciciGibDurumu(m));
        if (reddedilen.Durum is { } d)
        {
            // Runs of whitespace collapse to single spaces. Text containing "silme gerek" reports
            // the package as deleted instead of rejected, and the message is cut to 220
            // characters.
            var gecersiz = Regex.Replace(d.Aciklama, @"\s+", " ").Trim();
            var silinmis = gecersiz.Contains("silme gerek", StringComparison.OrdinalIgnoreCase);
            return (new KAsama("GİB Portal", $"✖ GİB {(silinmis ? "paketi silinmiş" : "reddetti")} ({Liste([reddedilen.Etiket])}): {gecersiz.Truncate(220)}", KSonuc.Takildi), null);
        }
        // Code 305 means the packages were sent under another signature that this card cannot
        // query, so the stage passes with a ◇ mark.
        if (s.Any(x => x.Durum?.Kod == 305))
        {
            return (new KAsama("GİB Portal", "◇ GİB'e sorulamadı: paketler başka bir imzayla gönderilmiş, bu kartın sorgu yetkisi yok", KSonuc.Gecti), null);
        }
        // Reached when only some queries failed and nothing was rejected. The stage is stuck and
        // asks for Kontrol Et to be run again.
        if (sorulamadi.Count > 0)
        {
            return (new("GİB Portal", $"? GİB'e sorulamadı ({Liste(sorulamadi.Select(x => x.Etiket))}): {sorulamadi[0].Hata} — biraz sonra Kontrol Et'i yeniden çalıştırın", KSonuc.Takildi), null);
        }
        // Because && binds tighter than ||, an entry counts as missing when it has a status that
        // is neither processed nor processing, or when it has an error.
        var eksik = s.Where(x => x.Durum is { } n && !n.Islendi && !n.Isleniyor || x.Hata != null).ToList();
        // The explanation comes from the first missing entry's non-empty GİB text, otherwise its
        // error, otherwise it is empty.
        var aciklama = eksik[0].Durum?.Aciklama is { Length: > 0 } a ? a : eksik[0].Hata ?? "";
        var onayliVar = s.Any(x => x.Durum?.Islendi == true);
        // With KB approved and YB missing, this gives "✖ GİB'de eksik: YB yok". With nothing
        // approved, it gives "✖ GİB'de yok".
        var durum = onayliVar ? "✖ GİB'de eksik: " + Liste(eksik.Select(x => x.Etiket)) + " yok" : "✖ GİB'de yok";
        durum += aciklama.Length > 0 ? $" ({aciklama})" : "";
        // When no upload was expected and nothing is approved, ✖ becomes ○ and the stage passes as
        // not yet sent.
        if (!beklenen && !onayliVar)
        {
            return (new("GİB Portal", durum.Replace("✖", "○") + " — henüz gönderilmemiş", KSonuc.Gecti), null);
        }
        return (new("GİB Portal", durum, KSonuc.Takildi), null);
    }


    /// <summary>
    /// Month list [1, 2, 3] gives "01–03" and [4] gives "04", each followed by the year and the
    /// current time. aylar[0] needs at least one month.
    /// </summary>
    private static string KontrolBaslik(int yil, List<int> aylar) =>
        $"e-Defter Kontrol Raporu — {(aylar.Count > 1 ? $"{aylar[0]:00}–{aylar[^1]:00}" : $"{aylar[0]:00}")}/{yil} — {DateTime.Now:dd.MM.yyyy HH:mm}";

    internal static string KontrolMetni(List<KSatir> l, int yil, List<int> aylar)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine(KontrolBaslik(yil, aylar));
        b.AppendLine(new string('=', 90));
        // Counts only passed rows; everything else is reported as TAKILDI.
        var gecti = l.Count(x => x.Gecti);
        b.AppendLine($"Toplam {l.Count} şirket-ay: {gecti} GEÇTİ, {l.Count - gecti} TAKILDI");
        b.AppendLine();
        // Takılanlar önce: raporu açan kişi önce sorunu görsün.
        foreach (var (grup, ad) in new[] { (false, "TAKILANLAR"), (true, "GEÇENLER") })
        {
            // Rows in a group are ordered by short name, then month.
            var liste = l.Where(x => x.Gecti == grup).OrderBy(x => x.S.KisaAd).ThenBy(x => x.Ay).ToList();
            // An empty group gets no header at all.
            if (liste.Count == 0)
            {
                continue;
            }
            b.AppendLine($"---- {ad} ({liste.Count}) " + new string('-', 60));
            foreach (var x in liste)
            {
                // Each row's Ozet is evaluated here, and for a stuck row it needs a stage whose
                // result is Takildi.
                b.AppendLine($"[{(x.Gecti ? "GEÇTİ " : "TAKILDI")}] {x.S.KisaAd} ({x.S.Kimlik}) — {x.Ay:00}/{yil}: {x.Ozet}");
                foreach (var a in x.Asamalar)
                {
                    b.AppendLine($"      {a.Ad,-20} {a.Durum}");
                }
                foreach (var u in x.Uyarilar)
                {
                    // Newlines become spaces so each warning stays on one report line.
                    b.AppendLine($"      uyarı: {u.Replace('\n', ' ')}");
                }
                foreach (var t in x.Bilgiler)
                {
                    b.AppendLine($"      bilgi: {t.Replace('\n', ' ')}");
                }
            }
            b.AppendLine();
        }
        // FisNotu always closes the report.
        b.AppendLine(FisNotu);
        return b.ToString();
    }

    private void KontrolKaydet(List<KSatir> l, Takip t, List<int> aylar, string tur, IWin32Window? sahip)
    {
        // PDF and Excel share this base name. Text reports get their own prefix below, and any tur
        // other than "pdf" or "xlsx" is saved as text.
        var taban = $"Takip_{t.Yil}_{DateTime.Now:yyyyMMdd_HHmm}";
        (string filtre, string uzanti) = tur switch
        {
            "pdf" => ("PDF (*.pdf)|*.pdf", ".pdf"),
            "xlsx" => ("Excel (*.xlsx)|*.xlsx", ".xlsx"),
            _ => ("Metin (*.txt)|*.txt", ".txt"),
        };
        using var d = new SaveFileDialog
        {
            FileName = (tur == "txt" ? $"Kontrol_Ayrinti_{t.Yil}_{DateTime.Now:yyyyMMdd_HHmm}" : taban) + uzanti,
            Filter = filtre,
            InitialDirectory = Directory.Exists(_ayarlar.CiktiKlasoru) ? _ayarlar.CiktiKlasoru : null,
        };
        // Cancelling the dialog writes nothing and logs nothing.
        if (d.ShowDialog(sahip) != DialogResult.OK)
        {
            return;
        }
        try
        {
            if (tur == "pdf")
            {
                TakipPdf(t, d.FileName);
            }
            else if (tur == "xlsx")
            {
                TakipXlsx(t, d.FileName);
            }
            else
            {
                // The text file holds TakipMetni, followed by KontrolMetni after a newline only
                // when l is not null. UTF8Encoding(true) writes a byte-order mark.
                File.WriteAllText(d.FileName, TakipMetni(t) + (l == null ? "" : Environment.NewLine + KontrolMetni(l, t.Yil, aylar)), new System.Text.UTF8Encoding(true));
            }
            Log.Basari("Takip raporu kaydedildi: " + d.FileName);
            // The open prompt appears only after a successful write. UseShellExecute lets the
            // system's default program for the extension open the file.
            if (MessageBox.Show(sahip, "Rapor kaydedildi. Açılsın mı?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(d.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Any exception from writing or opening is logged and not rethrown.
            Log.Hata("Rapor kaydedilemedi: " + ex.Message);
        }
    }

    /// <summary>Paket adları: KKKK-YYYYAA-KB|YB-parça. Ay aralığında her ay için.</summary>
    internal static List<string> PaketAdlari(string kimlik, DateTime bas, DateTime bit, IEnumerable<string> parcalar, IEnumerable<string> turler)
    {
        var adlar = new List<string>();
        var p = parcalar.ToList();
        var tu = turler.ToList();
        // Months are stepped from the first day of the start month through the first day of the
        // end month, inclusive. Two months, one part and KB plus YB give four names, ordered
        // month, then part, then type. A start after the end gives an empty list.
        for (var ay = new DateTime(bas.Year, bas.Month, 1); ay <= new DateTime(bit.Year, bit.Month, 1); ay = ay.AddMonths(1))
        {
            foreach (var parca in p)
            {
                foreach (var tur in tu)
                {
                    adlar.Add($"{kimlik}-{ay:yyyyMM}-{tur}-{parca}");
                }
            }
        }
        return adlar;
    }

    /// <summary>"000, 1, 0002 3" → birer kez: 000000, 000001, 000002, 000003.</summary>
    internal static List<string> ParcaNolari(string metin) =>
        Regex.Matches(metin, @"\d+").Select(m => m.Value.TrimStart('0').PadLeft(6, '0')).Distinct().ToList();

    internal static (PaketSonuc Sonuc, string Metin) PaketDurumu(GibDurum? d, string? hata)
    {
        // An error text takes precedence over any status.
        if (hata is not null)
        {
            // 304 (bulunamadı) çok sık bir şey: KB'si olan bir şirkette YB yok demek. Uzun hatayla boğmak yerine sade yazıyoruz.
            if (hata.Contains("[304]") || hata.Contains("bulunamad", StringComparison.OrdinalIgnoreCase))
            {
                return (PaketSonuc.Yok, "— GİB'de yok");
            }
            if (hata.Contains("[305]"))
            {
                return (PaketSonuc.BaskaImza, "◇ başka bir imzayla gönderilmiş (bu kartla sorgulanamıyor)");
            }
            // Only the first line of the error is shown, with a retry hint when GeciciGibHatasi
            // judges it temporary.
            var ilk = hata.Split('\n')[0];
            return (PaketSonuc.Bilinmiyor, $"? sorulamadı: {ilk}" + (GeciciGibHatasi(hata) ? " — biraz sonra yeniden deneyin" : ""));
        }
        // No error and no status is reported as unknown.
        if (d is null)
        {
            return (PaketSonuc.Bilinmiyor, "? GİB yanıtı yok");
        }
        var gecersiz = Regex.Replace(d.Aciklama, @"\s+", " ").Trim();
        // The checks run in order: processed, processing, not found, 305, then rejection. For
        // example, a processed status is Onayli even if its code is 304.
        if (d.Islendi)
        {
            return (PaketSonuc.Onayli, "✔ GİB'de onaylı (berat işlendi)");
        }
        if (d.Isleniyor)
        {
            return (PaketSonuc.Isleniyor, "⏳ GİB'de işleniyor");
        }
        if (d.Kod == 304 || gecersiz.Contains("bulunamad", StringComparison.OrdinalIgnoreCase))
        {
            return (PaketSonuc.Yok, "— GİB'de yok");
        }
        if (d.Kod == 305)
        {
            return (PaketSonuc.BaskaImza, "◇ başka bir imzayla gönderilmiş (bu kartla sorgulanamıyor)");
        }
        return (PaketSonuc.Red, "✖ " + (gecersiz.Contains("silme gerek", StringComparison.OrdinalIgnoreCase) ? "silinmiş" : "reddedilmiş") + ": " + gecersiz.Truncate(220));
    }

    internal async Task GibPaketSorgula()
    {
        // The first selected company, if any, pre-fills the form; null leaves the fields empty.
        var ilk = SeciliSirketler().FirstOrDefault();
        var sorgu = PaketSorguFormu(ilk);
        if (sorgu is null)
        {
            return;
        }
        var (kimlik, bas, bit, parcalar, turler) = sorgu.Value;
        var paketler = PaketAdlari(kimlik, bas, bit, parcalar, turler);
        // The 150 limit is checked again here after the form's own check.
        if (paketler.Count > 150) // tek bakışta okunamayacak kadar çok satır olmasın
        {
            MessageBox.Show(this, $"{paketler.Count} paket çok fazla; aralığı ya da parça sayısını daraltın (en çok 150).", Text);
            return;
        }
        // Without a signer nothing is queried. The signer is disposed by the using block inside
        // the work delegate.
        var imzaci = ImzaciAl(); if (imzaci is null) { return; }
        var sonuclar = new List<(string Paket, PaketSonuc Sonuc, string Metin)>();
        // sonuclar is filled inside the delegate and read after the await, so the results are
        // shown only once Calistir returns.
        await Calistir("GİB paket sorgusu", async (ilerleme, iptal) =>
        {
            using (imzaci)
            {
                var gib = new GibIstemci(imzaci);
                foreach (var paket in paketler)
                {
                    // Cancellation is checked before each package, so no further packages are
                    // asked after it.
                    iptal.ThrowIfCancellationRequested();
                    ilerleme.Report($"{paket}: GİB'e soruluyor...");
                    GibDurum? d = null;
                    string? hata = null;
                    // Only EDefterHatasi is caught; its message becomes the error text that
                    // PaketDurumu classifies, and any other exception leaves the loop.
                    try
                    {
                        d = await gib.Durum(paket, iptal);
                    }
                    catch (EDefterHatasi ex)
                    {
                        hata = ex.Message;
                    }
                    var (sonuc, yazi) = PaketDurumu(d, hata);
                    sonuclar.Add((paket, sonuc, yazi));
                    Log.Detay($"GİB paket sorgusu {paket}: {yazi}");
                }
                Log.Bilgi($"GİB paket sorgusu bitti: {sonuclar.Count} paket, {sonuclar.Count(x => x.Sonuc == PaketSonuc.Onayli)} onaylı, {sonuclar.Count(x => x.Sonuc == PaketSonuc.Yok)} yok, {sonuclar.Count(x => x.Sonuc == PaketSonuc.Red)} reddedilmiş.");
            }
        });
        // The results window opens only when at least one package was queried.
        if (sonuclar.Count > 0)
        {
            PaketSonuclariniGoster(kimlik, sonuclar);
        }
    }

    /// <summary>
    /// Sorgudan önce şirket, ay aralığı, parça ve tür istenir.
    /// </summary>
    private (string Kimlik, DateTime Bas, DateTime Bit, List<string> Parcalar, List<string> Turler)? PaketSorguFormu(Sirket? ilk)
    {
        using var f = new Form { Text = "GİB'de paket sorgula", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, Font = Font, BackColor = Color.White, ClientSize = new Size(470, 270), Padding = new Padding(16) };
        f.Controls.Add(new Label { Left = 16, Top = 12, Width = 438, Height = 34, ForeColor = Tema.Soluk, Text = "Seçilen aydaki KB/YB paketlerinin GİB'deki durumu sorulur. Yalnızca okur, hiçbir şey gönderilmez. Kart PIN'i bir kez istenir." });
        void Satir(string ad, int y) => f.Controls.Add(new Label { Text = ad, Left = 16, Top = y + 3, Width = 118 });
        Satir("Şirket", 56); var kimlik = new TextBox { Left = 140, Top = 56, Width = 160, Text = ilk?.Kimlik ?? "", MaxLength = 11 }; var ad = new Label { Left = 308, Top = 60, Width = 150, AutoEllipsis = true, ForeColor = Tema.Soluk, Text = ilk?.KisaAd ?? "" };
        // The default range runs from December of the year before Yil to June of Yil.
        Satir("İlk ay", 90); var bas = AySecici(90, new DateTime(Yil, 1, 1).AddMonths(-1));
        Satir("Son ay", 122); var bit = AySecici(122, new DateTime(Yil, 1, 1).AddMonths(5));
        Satir("Parçalar", 154); var parca = new TextBox { Left = 140, Top = 154, Width = 160, Text = "000000, 000001" }; var parcaIpucu = new Label { Left = 308, Top = 158, Width = 150, ForeColor = Tema.Soluk, Text = "virgülle ayırın" };
        Satir("Türler", 186); var kb = new CheckBox { Left = 140, Top = 186, Text = "KB (kebir beratı)", AutoSize = true, Checked = true }; var yb = new CheckBox { Left = 290, Top = 186, Text = "YB (yevmiye beratı)", AutoSize = true, Checked = true };
        var hata = new Label { Left = 16, Top = 214, Width = 438, ForeColor = Color.Firebrick };
        var tamam = new Button { Text = "Sorgula", Left = 270, Top = 232, Width = 90, Height = 28 };
        var iptal = new Button { Text = "Vazgeç", Left = 366, Top = 232, Width = 88, Height = 28, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange([kimlik, ad, bas, bit, parca, parcaIpucu, kb, yb, hata, tamam, iptal]);
        f.AcceptButton = tamam; f.CancelButton = iptal;
        // The name label follows the typed identity by exact match on the trimmed text, and is
        // empty when no row matches.
        kimlik.TextChanged += (_, _) => ad.Text = _satirlar.FirstOrDefault(s => s.S.Kimlik == kimlik.Text.Trim())?.S.KisaAd ?? "";
        tamam.Click += (_, _) =>
        {
            // The checks stop at the first failure, which is shown, and the dialog stays open.
            if (!Regex.IsMatch(kimlik.Text.Trim(), @"^\d{10,11}$"))
            {
                hata.Text = "Önce geçerli bir firma kimliği seçin.";
                return;
            }
            // Compares the full picker values, time included.
            if (bit.Value < bas.Value)
            {
                hata.Text = "Son ay ilk aydan önce olamaz."; return;
            }
            if (ParcaNolari(parca.Text).Count == 0)
            {
                hata.Text = "En az bir parça numarası yazın."; return;
            }
            if (!kb.Checked && !yb.Checked)
            {
                hata.Text = "En az bir tür (KB/YB) seçin."; return;
            }
            // Counts the names for the chosen types only, so the limit matches what
            // GibPaketSorgula will query.
            if (PaketAdlari(kimlik.Text.Trim(), bas.Value, bit.Value, ParcaNolari(parca.Text), new[] { "KB", "YB" }.Where(t => t == "KB" ? kb.Checked : yb.Checked)).Count > 150)
            {
                hata.Text = "150'den fazla paket sorgulanır — aralığı veya parça sayısını daraltın."; return;
            }
            f.DialogResult = DialogResult.OK;
        };
        // Closing or cancelling the dialog returns null, and the caller then stops.
        if (f.ShowDialog(this) != DialogResult.OK)
        {
            return null;
        }
        var turler = new List<string>();
        if (kb.Checked)
        {
            turler.Add("KB");
        }
        if (yb.Checked)
        {
            turler.Add("YB");
        }
        // The identity is trimmed, parts are normalised by ParcaNolari, and types keep the order
        // KB then YB.
        return (kimlik.Text.Trim(), bas.Value, bit.Value, ParcaNolari(parca.Text), turler);
    }
}
