/*
 * Builds and drives the company grid: one row per company, a checkbox column, a name column, a
 * certificate-period column, twelve month columns and a next-step column. TabloKur configures the
 * grid once and wires all of its handlers. SirketleriYukle rebuilds the TSatir models in
 * _satirlar, and TabloDoldur turns them into rows whose Tag holds the model. The handlers paint,
 * colour and describe cells from that Tag rather than from cell values. Search and the status
 * filter hide rows. OzetGuncelle and TabloYenile recompute the summary cards, filter labels and
 * subtitle from the same _satirlar list.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    /// <summary>
    /// Every handler here relies on fixed column indices: 0 is the checkbox, 1 the company, 2 the
    /// certificate period, 3–14 the months and 15 the next step. Each row's Tag must be a TSatir,
    /// because several handlers cast it without a check.
    /// </summary>
    private void TabloKur()
    {
        var t = _tablo;
        t.Dock = DockStyle.Fill; t.AllowUserToAddRows = false; t.AllowUserToDeleteRows = t.AllowUserToResizeRows = t.AllowUserToOrderColumns = t.RowHeadersVisible = false;
        t.MultiSelect = true; t.SelectionMode = DataGridViewSelectionMode.CellSelect;
        t.BackgroundColor = Color.White; t.BorderStyle = BorderStyle.None; t.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        t.GridColor = Tema.Cizgi2; t.ShowCellToolTips = true; t.EnableHeadersVisualStyles = false; t.ColumnHeadersHeight = 32;
        t.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        t.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        t.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        t.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
        t.ColumnHeadersDefaultCellStyle.ForeColor = AnaForm.YaziIkinci;
        t.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.White;
        t.ColumnHeadersDefaultCellStyle.SelectionForeColor = AnaForm.YaziIkinci;
        t.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.25f);
        t.RowTemplate.Height = 34;
        // The header border is switched off below, so this handler draws the single line under the
        // header row itself.
        t.Paint += (_, e) => { using var pen = new Pen(Tema.Cizgi); e.Graphics.DrawLine(pen, 0, t.ColumnHeadersHeight - 1, t.Width, t.ColumnHeadersHeight - 1); };
        t.DefaultCellStyle.ForeColor = AnaForm.YaziAna;
        // DoubleBuffered is not public on DataGridView, so it is set through reflection to cut
        // flicker from the heavy custom painting. If the property is not found, the
        // null-conditional call skips it silently.
        typeof(DataGridView).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.SetValue(t, true);
        t.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "", Width = 30, SortMode = DataGridViewColumnSortMode.NotSortable });
        t.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Şirket", Width = 220, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
        t.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Berat dönemi", Width = 118, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
        // Month m lands in column m + 2, so column index minus 3 gives the Aylar index. For
        // example, column 3 is header "01" and reads Aylar[0].
        for (int m = 1; m <= 12; m++) t.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = m.ToString("00"), Width = 46, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } } });
        t.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Sıradaki", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 140, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });

        // Checkbox'a tek tıkla değer geçer; yoksa hücreden çıkıp girmek gerekirdi.
        t.CurrentCellDirtyStateChanged += (_, _) => { if (t.IsCurrentCellDirty && t.CurrentCell?.ColumnIndex == 0) t.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Keeps the model's Secili in step with the checkbox and repaints the row, since the row
        // background depends on Secili.
        t.CellValueChanged += (_, e) =>
        {
            // Mono raises this while Rows.Add sets the values, before the row has its Tag.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || t.Rows[e.RowIndex].Tag is not TSatir s) return;
            s.Secili = t.Rows[e.RowIndex].Cells[0].Value is true;
            SeciliSayiGuncelle(); t.InvalidateRow(e.RowIndex);
        };
        // Hücrenin içindeki küçük onay kutucuğuna kadar koşmak yerine başlığa tıklayınca görünen bütün
        // satırlar işaretlenir.
        t.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex == 0)
            {
                // hepsi is true unless every visible row is already ticked, so a header click
                // toggles: all ticked becomes all cleared. Hidden rows keep their state. With no
                // visible rows, All returns true, so hepsi is false and nothing changes.
                var hepsi = !t.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).All(r => r.Cells[0].Value is true);
                foreach (DataGridViewRow r in t.Rows) { if (!r.Visible) continue; r.Cells[0].Value = hepsi; ((TSatir)r.Tag!).Secili = hepsi; }
                SeciliSayiGuncelle();
                return;
            }
            // Clicking a month header sets both the start and end pickers to that month. For
            // example, column 5 sets both to index 2.
            if (e.ColumnIndex is >= 3 and <= 14) { _ay.SelectedIndex = e.ColumnIndex - 3; _ayBitis.SelectedIndex = e.ColumnIndex - 3; }
        };

        t.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.CellStyle is null) return;
            if (t.Rows[e.RowIndex].Tag is not TSatir s) return;
            // Ticked rows get SeciliZemin and other rows alternate with CiftZemin. The selection
            // colours are set to the same values, so the grid's own cell selection never shows and
            // the checkbox state is the only visible selection.
            Color arkaPlan = s.Secili ? SeciliZemin : (e.RowIndex % 2 == 1 ? CiftZemin : Color.White);
            e.CellStyle.BackColor = arkaPlan;
            e.CellStyle.SelectionBackColor = arkaPlan;
            e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
            if (e.ColumnIndex == 15)
            {
                // The "düzelt" check comes first, so it wins over the exact match on "Tamam". Any
                // other text uses the secondary text colour.
                Color renk = s.Siradaki.Contains("düzelt") ? Turler[(int)HTur.Hata].Yazi
                           : s.Siradaki == "Tamam" ? Turler[(int)HTur.Tamam].Yazi : YaziIkinci;
                e.CellStyle.ForeColor = renk;
                e.CellStyle.SelectionForeColor = renk;
                // Column 15 never receives a value when rows are added, so its text is supplied
                // from the model here on every format.
                e.Value = s.Siradaki;
            }
        };

        t.CellPainting += (_, e) =>
        {
            // Only columns 1, 2 and 3–14 are custom-painted; the checkbox column and column 15
            // fall through to default painting.
            if (e.RowIndex < 0 || e.Graphics is null || t.Rows[e.RowIndex].Tag is not TSatir s) return;
            Rectangle b = e.CellBounds;
            if (e.ColumnIndex is >= 3 and <= 14)
            {
                e.PaintBackground(b, false);
                var h = s.Aylar[e.ColumnIndex - 3];
                using var f = new Font(Font.FontFamily, 8.75f, FontStyle.Bold);
                // The rectangle is one pixel shorter than the cell so the horizontal grid line
                // below stays visible.
                HucreCiz(e.Graphics, new RectangleF(b.X, b.Y, b.Width, b.Height - 1), h.Tur, h.Harf, f, 5f);
                e.Handled = true;
            }
            else if (e.ColumnIndex == 2)
            {
                e.PaintBackground(b, false);
                bool dolu = s.Donem.Length > 0;
                // Donem is split on " · " and at most the first two parts are shown, joined by two
                // spaces; "A · B · C" shows as "A  B". An empty Donem instead shows a "Seçin"
                // prompt in the warning colours.
                var parcalar = s.Donem.Split(" · ");
                var k = new Rectangle(b.X + 4, b.Y + 7, b.Width - 12, b.Height - 14);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var p = Tema.Yuvarlak(k, 6f)) using (var f = new SolidBrush(dolu ? Tema.SegmentZemin : Color.FromArgb(254, 243, 199))) e.Graphics.FillPath(f, p);
                using var kucuk = new Font(Font.FontFamily, 8f);
                var yazi = dolu ? parcalar[0] + (parcalar.Length > 1 ? "  " + parcalar[1] : "") : "Seçin";
                TextRenderer.DrawText(e.Graphics, yazi, kucuk, new Rectangle(k.X + 7, k.Y, k.Width - 20, k.Height), dolu ? Color.FromArgb(55, 65, 81) : Color.FromArgb(180, 83, 9), TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                // The arrow marks this cell as a dropdown; the menu itself is opened by
                // CellMouseClick.
                TextRenderer.DrawText(e.Graphics, "▾", kucuk, new Rectangle(k.Right - 16, k.Y, 14, k.Height), dolu ? YaziSoluk : Color.FromArgb(180, 83, 9), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                e.Handled = true;
            }
            else if (e.ColumnIndex == 1)
            {
                e.PaintBackground(b, false);
                using var kalin = new Font("Segoe UI Semibold", 8.25f);
                // The cell is split into halves: KisaAd sits bottom-aligned in the upper half in
                // bold, and Kimlik sits in the lower half in a smaller, faded font.
                TextRenderer.DrawText(e.Graphics, s.S.KisaAd, kalin, new Rectangle(b.X + 6, b.Y + 2, b.Width - 8, b.Height / 2), YaziAna, TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                using var kucuk = new Font(Font.FontFamily, 7f);
                TextRenderer.DrawText(e.Graphics, s.S.Kimlik, kucuk, new Rectangle(b.X + 6, b.Y + b.Height / 2 + 1, b.Width - 8, b.Height / 2 - 2), YaziSoluk, TextFormatFlags.EndEllipsis);
                e.Handled = true;
            }
        };

        t.CellToolTipTextNeeded += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            if (t.Rows[e.RowIndex].Tag is not TSatir s) return;
            // Column 1 shows identity and financial period, month columns show that cell's Ipucu,
            // column 2 explains the period choice, and every other column gets an empty tip.
            e.ToolTipText = e.ColumnIndex switch
            {
                1 => $"{s.S.KisaAd}\nVKN/TCKN: {s.S.Kimlik}\nMali dönem: {s.S.DonemBas} – {s.S.DonemBit}",
                >= 3 and <= 14 => s.Aylar[e.ColumnIndex - 3].Ipucu,
                2 => s.Donem.Length > 0
                    ? "Berat dönemi: " + s.Donem + "\nTıklayıp değiştirebilirsiniz; seçiminiz siz değiştirene kadar hatırlanır."
                    : "Berat dönemi seçilmedi. Tıklayıp Aylık ya da 3 Aylık seçin.",
                _ => "",
            };
        };
        t.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex is < 3 or > 14) return;
            if (t.Rows[e.RowIndex].Tag is not TSatir s) return;
            // The month number in the title is the column minus 2, so column 3 gives "01".
            MessageBox.Show(this, s.Aylar[e.ColumnIndex - 3].Ipucu, $"{s.S.KisaAd} — {e.ColumnIndex - 2:00}/{Yil}");
        };

        t.CellMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex != 2) return;
            var s = (TSatir)t.Rows[e.RowIndex].Tag!;
            // When tura is true, neither menu item is checked, even though a period is returned.
            var (periyot, tura) = BeratDonemi.Belirle(s.S, _ayarlar);

            var menu = new ContextMenuStrip();
            // Released once it has closed and the chosen item's click has run.
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            foreach (var (bit, deger) in new[] { ("Aylık", BeratPeriyodu.Aylik), ("3 Aylık", BeratPeriyodu.UcAylik) })
            {
                var oge = new ToolStripMenuItem(bit) { Checked = !tura && periyot == deger };
                oge.Click += (_, _) =>
                {
                    // The choice is saved through Kaydet, then DonemHesapla recomputes the row's
                    // Donem text. The row index captured at click time is repainted.
                    BeratDonemi.Kaydet(s.S, _ayarlar, deger);
                    DonemHesapla(s);
                    t.InvalidateRow(e.RowIndex);
                };
                menu.Items.Add(oge);
            }
            var goruntu = t.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
            menu.Show(t, new Point(goruntu.X + 4, goruntu.Bottom - 6));
        };
        t.CellMouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // A right-click on an unselected cell moves the selection and current cell there, so
            // the grid-wide period menu acts on the clicked row. Math.Max never makes column 0
            // current.
            if (!t.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected) { t.ClearSelection(); t.CurrentCell = t.Rows[e.RowIndex].Cells[Math.Max(1, e.ColumnIndex)]; }
        };

        // Hiç şirket yokken tablo boş kalmasın diye yönlendirici bir metin çizilir.
        t.Paint += (_, e) =>
        {
            // Only draws when there are no rows. The message depends on whether a token exists.
            if (t.Rows.Count > 0) return;
            var b = new Rectangle(0, t.ColumnHeadersHeight + 30, t.Width, 60);
            TextRenderer.DrawText(e.Graphics, _garbebex?.Token is null ? "Garbebex'ya bağlanın; şirketleriniz burada 12 aylık tablo olarak listelenir." : "Şirket bulunamadı.", Font, b, YaziSoluk, TextFormatFlags.HorizontalCenter);
        };
        // This menu is grid-wide and acts through DonemDegistir; passing null clears the chosen
        // period.
        var menuPeriyot = new ContextMenuStrip();
        menuPeriyot.Items.Add("Berat dönemi: Aylık", null, (_, _) => DonemDegistir(BeratPeriyodu.Aylik));
        menuPeriyot.Items.Add("Berat dönemi: 3 Aylık", null, (_, _) => DonemDegistir(BeratPeriyodu.UcAylik));
        menuPeriyot.Items.Add(new ToolStripSeparator());
        menuPeriyot.Items.Add("Berat dönemi seçimini kaldır", null, (_, _) => DonemDegistir(null));
        t.ContextMenuStrip = menuPeriyot;
    }

    /// <summary>
    /// Rebuilds every row model sorted by KisaAd. Each month is filled by BosHucreOf for Yil and
    /// the period is computed per row. TakipYukle then runs before the table is filled.
    /// </summary>
    private void SirketleriYukle(IEnumerable<Sirket> sirketler)
    {
        // Yenilemede önceki işaretler korunur; tek şirket varsa o işaretli gelir.
        var oncekiSecili = _satirlar.Where(x => x.Secili).Select(x => x.S.Kimlik).ToHashSet();
        _satirlar.Clear();
        foreach (var s in sirketler.OrderBy(s => s.KisaAd))
        {
            var satir = new TSatir(s){Secili=oncekiSecili.Contains(s.Kimlik)};
            for (int i = 0; i < 12; i++) satir.Aylar[i] = BosHucreOf(s, Yil, i + 1);
            DonemHesapla(satir); _satirlar.Add(satir);
        }
        // A lone company is ticked even if it was not ticked before.
        if (_satirlar.Count == 1) _satirlar[0].Secili = true;
        TakipYukle();
        TabloDoldur();
    }

    private void TabloDoldur()
    {
        // Rows receive only the checkbox and name values; every other column is painted or
        // formatted from Tag.
        _tablo.SuspendLayout(); _tablo.Rows.Clear(); foreach (var satir in _satirlar) { int i = _tablo.Rows.Add(satir.Secili, satir.S.KisaAd); _tablo.Rows[i].Tag = satir; }
        _tablo.ResumeLayout();
        // Filtering runs before the counts and notes, and ClearSelection last, so no cell appears
        // selected after a reload.
        FiltreUygula();
        SeciliSayiGuncelle();
        OzetGuncelle();
        NotlariGoster();
        _tablo.ClearSelection();
    }

    private void FiltreUygula()
    {
        var arama = _ara.Text.Trim();
        // Both sides are upper-cased with Turkish rules so dotted and dotless i match as users
        // expect. Kimlik is matched with a plain, case-sensitive Contains.
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        // Önce geçerli hücreyi kaldır, sonra satırı gizle: geçerli hücrenin bulunduğu satır gizlenemez.
        _tablo.CurrentCell = null;
        foreach (DataGridViewRow row in _tablo.Rows)
        {
            var s = (TSatir)row.Tag!;
            bool metin = arama.Length == 0 || s.S.KisaAd.ToUpper(tr).Contains(arama.ToUpper(tr)) || s.S.Kimlik.Contains(arama);
            // A row stays visible only if it matches both the search text and the status filter.
            row.Visible = metin && SuzgecUyar(s);
        }
    }

    /// <summary>
    /// The three states are exclusive: an error outranks queued work, which outranks done. A row
    /// whose months are only Yetki or Bekliyor falls in none of them.
    /// </summary>
    private static bool Hatali(TSatir s) => s.Aylar.Any(h => h.Tur == HTur.Hata);
    private static bool Sirada(TSatir s) => !Hatali(s) && s.Aylar.Any(h => h.Tur is HTur.Olustur or HTur.Imzala or HTur.Gib or HTur.LucayaYaz);
    private static bool Tamam(TSatir s) => !Hatali(s) && !Sirada(s) && s.Aylar.Any(h => h.Tur == HTur.Tamam);

    /// <summary>
    /// Filter index 0, or any value other than 1–3, shows every row.
    /// </summary>
    private bool SuzgecUyar(TSatir s) => _suzgec.Secili.FirstOrDefault() switch
    {
        1 => Hatali(s),
        2 => Sirada(s),
        3 => Tamam(s),
        _ => true,
    };

    private void SeciliSayiGuncelle()
    {
        // The count covers all of _satirlar, including rows hidden by search or filter.
        var secili = _satirlar.Count(x => x.Secili);
        _seciliSayi.Text = $"{secili} / {_satirlar.Count} şirket seçili";
    }

    private void TabloYenile()
    {
        // When called off the UI thread, it reposts itself with BeginInvoke and returns at once.
        if (InvokeRequired) { BeginInvoke(TabloYenile); return; }
        // Notes are regenerated first, because the summary's Takip reads _notlar.
        _notlar = NotlariUret(_satirlar);
        _tablo.Invalidate();
        OzetGuncelle();
        NotlariGoster();
    }

    private AnaForm.Takip MevcutTakip()
    {
        return new AnaForm.Takip(Yil, _satirlar, _notlar);
    }

    private void OzetGuncelle()
    {
        var takip = MevcutTakip();
        // The five counts map in order to _ozet[0..4]: done, queued (four kinds together), errors,
        // Yetki and Bekliyor. Null cards are skipped.
        int[] sayilar = [takip.Say(HTur.Tamam), takip.Say(HTur.Olustur, HTur.Imzala, HTur.Gib, HTur.LucayaYaz), takip.Say(HTur.Hata), takip.Say(HTur.Yetki), takip.Say(HTur.Bekliyor)];
        for (int i = 0; i < 5; i++) if (_ozet[i] is not null) _ozet[i].Deger = sayilar[i].ToString();
        // The total is rows × 12; for example, 5 companies show "/ 60", and zero rows show
        // nothing.
        if (_ozet[0] is not null) { var m = _satirlar.Count * 12; _ozet[0].Alt = m > 0 ? $"/ {m}" : ""; _ozet[0].Invalidate(); }
        // Labels are written only when exactly four filter items exist, matching the indices that
        // SuzgecUyar checks.
        if (_suzgec.Ogeler.Count == 4)
        {
            _suzgec.Yaz(0, $"Tümü {_satirlar.Count}");
            _suzgec.Yaz(1, $"Hatalı {_satirlar.Count(Hatali)}");
            _suzgec.Yaz(2, $"Sırada {_satirlar.Count(Sirada)}");
            _suzgec.Yaz(3, $"Tamam {_satirlar.Count(Tamam)}");
        }
        // The subtitle shows the last check time when _sonKontrolZamani has a value, otherwise a
        // not-yet-checked note.
        _altBaslik.Text = $"{Yil} mali yılı · " + (_sonKontrolZamani is { } z ? $"son kontrol {z:dd.MM.yyyy HH:mm}" : "henüz kontrol edilmedi");
    }
}
