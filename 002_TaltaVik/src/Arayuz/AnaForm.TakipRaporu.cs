/*
 * Builds the all-companies tracking window, a tab-separated clipboard text and a paged landscape
 * printout, all from one Takip: its rows (a company, twelve month entries and a next-step text)
 * and its notes. TakipFormu assembles a counter strip, a custom-painted grid, a legend panel, a
 * notes list and a button bar. Its copy button calls TakipMetni, and its save buttons hand the
 * form and a format key to the kaydet callback. TakipPdf draws the same data with a PrintDocument,
 * either into a file or into preview pages that become PNG images. All three share TakipBaslik,
 * TakipSayilar, the Turler colour table, HucreCiz and GostergeCiz.
 */
using System.Drawing.Printing;
using System.Text;
using TaltaVik.Core;

namespace TaltaVik.Arayuz;

/// "Takip (tüm şirketler)" penceresi: üstte sayılar, şirket × ay renkli hücreler ve sıradaki adım,
/// altta gösterge satırı ve notlar.
public partial class AnaForm
{
    /// "Takip (tüm şirketler)" penceresi.
    internal static Form TakipFormu(Takip t, Font font, Action<Form, string>? kaydet)
    {
        var f = new Form
        {
            Text = TakipBaslik(t),
            StartPosition = FormStartPosition.CenterParent,
            Font = font,
            ClientSize = new Size(1200, 740),
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White,
        };
        // Derived fonts are captured by the paint handlers below, so they must live as long as the
        // form; kucuk is 1.5 points smaller, so a 9 pt font gives 7.5 pt for the identity line.
        var kalin = new Font(font, FontStyle.Bold);
        var kucuk = new Font(font.FontFamily, font.Size - 1.5f);

        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 74, Padding = new Padding(10, 8, 10, 6) };
        // One 200-pixel tile per (label, count, colour) tuple; the count sits below its label in a
        // larger font and in the tuple's colour.
        foreach (var (etiket, sayi, renk) in TakipSayilar(t))
        {
            var oge = new Panel { Size = new Size(200, 58), BackColor = Color.FromArgb(244, 244, 241), Margin = new Padding(0, 0, 10, 0) };
            oge.Controls.Add(new Label { Text = sayi.ToString(), Font = new Font(font.FontFamily, 17f), ForeColor = renk, AutoSize = true, Location = new Point(10, 22) });
            oge.Controls.Add(new Label { Text = etiket, ForeColor = Color.DimGray, AutoSize = true, Location = new Point(10, 5) });
            ust.Controls.Add(oge);
        }

        var dg = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AllowUserToOrderColumns = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            GridColor = Color.FromArgb(232, 232, 229),
            ShowCellToolTips = true,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeight = 32,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
        };
        // A 40-pixel row leaves room for the two-line company cell drawn in CellPainting, the name
        // in the upper half and the identity number in the lower.
        dg.RowTemplate.Height = 40;
        dg.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
        dg.ColumnHeadersDefaultCellStyle.ForeColor = Color.DimGray;
        dg.ColumnHeadersDefaultCellStyle.Font = kalin;
        dg.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.White;
        dg.DefaultCellStyle.SelectionBackColor = Color.FromArgb(240, 246, 252);
        dg.DefaultCellStyle.SelectionForeColor = Color.Black;
        // Column layout is fixed: index 0 is the company, 1 to 12 are the months and 13 is the
        // next step. CellPainting and the colour set on Cells[13] depend on these indexes.
        dg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Şirket", Width = 270, SortMode = DataGridViewColumnSortMode.NotSortable });
        for (var a = 1; a <= 12; a++)
        {
            dg.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = a.ToString("00"),
                Width = 46,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            // Column 0 already exists, so Columns[a] is the month column just added.
            dg.Columns[a].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }
        dg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Sıradaki", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var satir in t.Satirlar)
        {
            // Row values follow the column order. The tooltip loop and the painter index Aylar
            // from 0 to 11, so each row needs at least twelve month entries.
            var dizi = new List<object> { satir.S.KisaAd };
            dizi.AddRange(satir.Aylar.Select(h => h.Harf));
            dizi.Add(satir.Siradaki);
            var no = dg.Rows.Add(dizi.ToArray());
            var row = dg.Rows[no];
            // The row object is kept in Tag so CellPainting can read each month's type and letter
            // directly, without parsing cell text.
            row.Tag = satir;
            row.Cells[0].ToolTipText = $"{satir.S.KisaAd}\nVKN/TCKN: {satir.S.Kimlik}\nDönem: {satir.S.DonemBas} – {satir.S.DonemBit}";
            for (var a = 0; a < 12; a++)
                row.Cells[a + 1].ToolTipText = satir.Aylar[a].Ipucu;
            // The next-step colour is chosen by text: anything containing "düzelt" takes
            // the Hata colour, exactly "Tamam" takes the Tamam colour, and everything else is dark
            // grey. "Mart düzelt", for example, takes the first branch.
            row.Cells[13].Style.ForeColor = satir.Siradaki.Contains("düzelt") ? Turler[(int)HTur.Hata].Yazi
                : satir.Siradaki == "Tamam" ? Turler[(int)HTur.Tamam].Yazi : Color.FromArgb(60, 60, 58);
        }

        dg.CellPainting += (_, e) =>
        {
            // The header row arrives with RowIndex -1 and is left to default painting.
            if (e.RowIndex < 0 || e.Graphics is null) return;
            // Every row gets its Tag when it is added, so the null-forgiving cast holds for all
            // data rows.
            var satir = (TSatir)dg.Rows[e.RowIndex].Tag!;
            if (e.ColumnIndex is >= 1 and <= 12)
            {
                // Month cells always paint an unselected background so their coloured cell stays
                // unchanged when selected. The rectangle below is one pixel shorter so the
                // horizontal grid line stays visible.
                e.PaintBackground(e.CellBounds, false);
                var h = satir.Aylar[e.ColumnIndex - 1];
                HucreCiz(e.Graphics, new RectangleF(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width, e.CellBounds.Height - 1), h.Tur, h.Harf, kalin, 5f);
                e.Handled = true;
            }
            else if (e.ColumnIndex == 0)
            {
                // The company cell honours selection. For a 40-pixel cell, the name box spans Y+3
                // to Y+23, bottom-aligned with an ellipsis, and the identity box spans Y+21 to
                // Y+39. The next-step column is not handled here and keeps default painting with
                // its ForeColor.
                e.PaintBackground(e.CellBounds, (e.State & DataGridViewElementStates.Selected) != 0);
                var r = e.CellBounds;
                TextRenderer.DrawText(e.Graphics, satir.S.KisaAd, font,
                    new Rectangle(r.X + 6, r.Y + 3, r.Width - 8, r.Height / 2), Color.Black,
                    TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(e.Graphics, satir.S.Kimlik, kucuk,
                    new Rectangle(r.X + 6, r.Y + r.Height / 2 + 1, r.Width - 8, r.Height / 2 - 2), Color.Gray,
                    TextFormatFlags.Left);
                e.Handled = true;
            }
        };
        // Selection is cleared after binding and again once the form is shown, so no cell looks
        // selected when the window opens.
        dg.DataBindingComplete += (_, _) => dg.ClearSelection();
        f.Shown += (_, _) => dg.ClearSelection();

        // gösterge satırı
        var gosterge = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(10, 0, 10, 0) };
        // The legend's drawing width follows the panel width, so a resize must trigger a repaint.
        gosterge.Paint += (_, e) => GostergeCiz(e.Graphics, new RectangleF(10, 6, gosterge.Width - 20, 56), font, kalin);
        gosterge.Resize += (_, _) => gosterge.Invalidate();

        // The list grows 22 pixels per note on top of 28, clamped to 60–190: no notes gives 60,
        // three give 94, and ten would give 248 but stop at 190.
        var noLs = new ListView
        {
            Dock = DockStyle.Bottom,
            Height = Math.Clamp(28 + t.Notlar.Count * 22, 60, 190),
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BorderStyle = BorderStyle.None,
            ShowItemToolTips = true,
        };
        noLs.Columns.Add("Not", 46);
        noLs.Columns.Add("Şirket", 230);
        noLs.Columns.Add("Aylar", 110);
        noLs.Columns.Add("Açıklama", 780);
        // With no notes, a single placeholder row fills the Açıklama column.
        if (t.Notlar.Count == 0)
            noLs.Items.Add(new ListViewItem(["", "", "", "Hata yok."]) { ForeColor = Turler[(int)HTur.Tamam].Yazi });
        // Each note's colours come from Turler[(int)n.Tur], so every Tur value must be a valid
        // index into Turler.
        foreach (var n in t.Notlar)
            noLs.Items.Add(new ListViewItem([n.No, n.Sirket, n.Aylar, n.Metin]) { ForeColor = Turler[(int)n.Tur].Yazi, BackColor = Turler[(int)n.Tur].Arka, ToolTipText = n.Metin });

        var notBaslik = new Label { Text = "Notlar", Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(10, 5, 0, 0), ForeColor = Color.DimGray, Font = kalin };
        // Right-to-left flow puts the first button added, Kapat, at the right edge, and each later
        // button to its left.
        var altCubuk = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var kapat = new Button { Text = "Kapat", AutoSize = true, DialogResult = DialogResult.OK };
        altCubuk.Controls.Add(kapat);
        // Save buttons exist only when a callback is given. Each one passes the form and its own
        // format key ("xlsx", "pdf" or "txt"), and the foreach variable is fresh per iteration, so
        // each lambda keeps its own key.
        if (kaydet is not null)
            foreach (var (yaz, tur) in new[] { ("Excel kaydet...", "xlsx"), ("PDF kaydet (yatay)...", "pdf"), ("Ayrıntılı TXT...", "txt") })
            {
                var dugme = new Button { Text = yaz, AutoSize = true };
                dugme.Click += (_, _) => kaydet(f, tur);
                altCubuk.Controls.Add(dugme);
            }
        var kopya = new Button { Text = "Panoya kopyala", AutoSize = true };
        kopya.Click += (_, _) => Clipboard.SetText(TakipMetni(t));
        altCubuk.Controls.Add(kopya);

        // Docking is laid out from the last-added control backwards. The button bar therefore
        // takes the very bottom, with the notes list, notes heading and legend stacked above it
        // and the counter strip at the top. The grid, added first, fills what remains.
        f.Controls.Add(dg);
        f.Controls.Add(ust);
        f.Controls.Add(gosterge);
        f.Controls.Add(notBaslik);
        f.Controls.Add(noLs);
        f.Controls.Add(altCubuk);
        // Both Enter and Escape press Kapat, which closes the dialog with OK.
        f.AcceptButton = kapat;
        f.CancelButton = kapat;
        return f;
    }

    /// Panoya konan metin: başlık, şirket × ay durum tablosu, açıklamalı notlar.
    internal static string TakipMetni(Takip t)
    {
        // Tab separators let the table paste into a spreadsheet as columns.
        var sb = new StringBuilder();
        sb.AppendLine(TakipBaslik(t));
        sb.AppendLine(string.Join("   ", TakipSayilar(t).Select(x => $"{x.Etiket}: {x.Sayi}")));
        sb.AppendLine();
        // The header has fifteen fields (company, VKN, 01–12, next step), matching each row line
        // below.
        sb.AppendLine("Şirket\tVKN\t" + string.Join("\t", Enumerable.Range(1, 12).Select(a => a.ToString("00"))) + "\tSıradaki");
        foreach (var s in t.Satirlar)
            sb.AppendLine($"{s.S.KisaAd}\t{s.S.Kimlik}\t{string.Join("\t", s.Aylar.Select(h => h.Harf))}\t{s.Siradaki}");
        sb.AppendLine();
        sb.AppendLine("Gösterge: " + string.Join(" · ", Turler.Select(x => x.Etiket + " " + x.Ad)));
        // The notes section is written only when there are notes, unlike the window, which shows a
        // placeholder.
        if (t.Notlar.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Notlar");
            foreach (var n in t.Notlar)
                sb.AppendLine($"{n.No}\t{n.Sirket}\t{n.Aylar}\t{n.Metin}");
        }
        return sb.ToString();
    }

    // PDF, "Microsoft Print to PDF" yazıcısıyla yatay sayfalara basılır; önizlemede sayfalar PNG olarak kaydedilir.
    internal static void TakipPdf(Takip t, string yol, string? onizleme = null)
    {
        // The printer is looked up by its installed name. Without it, an EDefterHatasi is thrown
        // before anything is drawn.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains("Microsoft Print to PDF"))
            throw new EDefterHatasi("'Microsoft Print to PDF' yazıcısı bulunamadı; Excel olarak kaydedin.");
        // An old file is removed only for real printing, so the wait loop at the end sees only the
        // new file. In preview mode the path is left untouched.
        if (onizleme is null && File.Exists(yol)) File.Delete(yol);

        // The preview controller is always created but used only when onizleme is given; its
        // captured pages are read after Print.
        var onizleyici = new PreviewPrintController();
        using var baslikF = new Font("Segoe UI", 13f, FontStyle.Bold);
        using var normal = new Font("Segoe UI", 8.5f);
        using var kalin = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var kucuk = new Font("Segoe UI", 7f);
        using var gri = new SolidBrush(Color.DimGray);
        using var siyah = new SolidBrush(Color.Black);
        using var cizgi = new Pen(Color.FromArgb(225, 225, 222));
        // These counters live outside the handler and carry state between PrintPage calls: the
        // next row, the next note, the page number and whether the notes heading has been drawn.
        var sira = 0;
        var notSira = 0;
        var sayfa = 0;
        var notBasligi = false;
        using var belge = new PrintDocument
        {
            DocumentName = Path.GetFileNameWithoutExtension(yol),
            PrintController = onizleme is null ? new StandardPrintController() : onizleyici,
        };
        belge.PrinterSettings.PrinterName = "Microsoft Print to PDF";
        if (onizleme is null)
        {
            belge.PrinterSettings.PrintToFile = true;
            belge.PrinterSettings.PrintFileName = yol;
        }
        belge.DefaultPageSettings.Landscape = true;
        // Margins are in hundredths of an inch, as PrintDocument measures them.
        belge.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
        belge.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var z = e.MarginBounds;
            var y = (float)z.Top;
            // Only page one gets the title (26 units), the counts line (20) and the legend, whose
            // returned height plus 6 moves y down.
            if (++sayfa == 1)
            {
                g.DrawString(TakipBaslik(t), baslikF, siyah, z.Left, y);
                y += 26;
                g.DrawString(string.Join("     ", TakipSayilar(t).Select(x => $"{x.Etiket}: {x.Sayi}")), normal, gri, z.Left, y);
                y += 20;
                y += GostergeCiz(g, new RectangleF(z.Left, y, z.Width, 40), normal, kalin) + 6;
            }
            const float sirket = 230f, sonuc = 200f;
            // Month columns share the width left after the fixed company and next-step columns;
            // with a MarginBounds width of 1070, each is (1070-430)/12 ≈ 53.3.
            var ay = (z.Width - sirket - sonuc) / 12f;
            const float hucre = 28f;
            // Column headings are drawn only on pages that still have rows to print.
            if (sira < t.Satirlar.Count)
            {
                g.DrawString("Şirket", kalin, gri, z.Left + 2, y + 4);
                for (var a = 0; a < 12; a++)
                    using (var bicim = new StringFormat { Alignment = StringAlignment.Center })
                        g.DrawString((a + 1).ToString("00"), kalin, gri, new RectangleF(z.Left + sirket + a * ay, y + 4, ay, 16), bicim);
                g.DrawString("Sıradaki", kalin, gri, z.Left + sirket + 12 * ay + 6, y + 4);
                y += 22;
                g.DrawLine(Pens.Gray, z.Left, y, z.Right, y);
                // A row is drawn only if its full 28-unit height fits above the bottom margin;
                // otherwise it waits for the next page.
                while (sira < t.Satirlar.Count && y + hucre <= z.Bottom)
                {
                    var s = t.Satirlar[sira];
                    g.DrawString(s.S.KisaAd.Truncate(38), normal, siyah, new RectangleF(z.Left + 2, y + 1, sirket - 4, 14));
                    g.DrawString(s.S.Kimlik, kucuk, gri, z.Left + 2, y + 15);
                    for (var a = 0; a < 12; a++)
                        HucreCiz(g, new RectangleF(z.Left + sirket + a * ay, y, ay, hucre), s.Aylar[a].Tur, s.Aylar[a].Harf, kalin, 2.5f);
                    // Same colour rule as the grid's next-step column.
                    using var durumR = new SolidBrush(s.Siradaki.Contains("düzelt") ? Turler[(int)HTur.Hata].Yazi : s.Siradaki == "Tamam" ? Turler[(int)HTur.Tamam].Yazi : Color.FromArgb(60, 60, 58));
                    g.DrawString(s.Siradaki, normal, durumR, new RectangleF(z.Left + sirket + 12 * ay + 6, y + 6, sonuc - 6, 14));
                    y += hucre;
                    g.DrawLine(cizgi, z.Left, y, z.Right, y);
                    sira++;
                }
            }
            // Notes begin only after every row is printed, and may start on the same page as the
            // last rows.
            if (sira >= t.Satirlar.Count && t.Notlar.Count > 0)
            {
                // The heading needs more than 40 units free. If it does not fit, notBasligi stays
                // false, the loop is skipped, and HasMorePages carries the notes to the next page.
                if (!notBasligi && y + 40 < z.Bottom) { y += 12; g.DrawString("Notlar", kalin, gri, z.Left, y); y += 18; notBasligi = true; }
                while (notBasligi && notSira < t.Notlar.Count)
                {
                    var n = t.Notlar[notSira];
                    var satir = $"{n.Sirket} · {n.Aylar}: {n.Metin}";
                    // Each note is measured wrapped to the text width; one that does not fit ends
                    // the page and is retried on the next.
                    var yukseklik = g.MeasureString(satir, normal, z.Width - 40).Height;
                    if (y + yukseklik > z.Bottom) break;
                    HucreCiz(g, new RectangleF(z.Left, y - 1, 26, 17), n.Tur, n.No, kalin, 1f);
                    using var brush = new SolidBrush(Turler[(int)n.Tur].Yazi);
                    g.DrawString(satir, normal, brush, new RectangleF(z.Left + 34, y, z.Width - 40, yukseklik));
                    y += yukseklik + 4;
                    notSira++;
                }
            }
            // Another page is requested while any rows or notes remain unprinted.
            e.HasMorePages = sira < t.Satirlar.Count || (t.Notlar.Count > 0 && notSira < t.Notlar.Count);
        };
        belge.Print();
        if (onizleme is not null)
        {
            var sayfaNo = 0;
            // Each preview page is redrawn onto a white bitmap of its physical size and saved as
            // the prefix plus a 1-based number, so prefix "onz" gives onz1.png, onz2.png and so
            // on.
            foreach (var onizlemeSayfasi in onizleyici.GetPreviewPageInfo())
            {
                using var resim = new Bitmap(onizlemeSayfasi.PhysicalSize.Width, onizlemeSayfasi.PhysicalSize.Height);
                using (var g = Graphics.FromImage(resim))
                {
                    g.Clear(Color.White);
                    g.DrawImage(onizlemeSayfasi.Image, 0, 0, resim.Width, resim.Height);
                }
                resim.Save($"{onizleme}{++sayfaNo}.png");
            }
            return;
        }
        // Waits at most 50 × 100 ms = 5 seconds for the file to appear, then returns either way.
        for (var i = 0; i < 50 && !File.Exists(yol); i++) // yazdırma arka planda iş kuyruğuna düşebilir
            Thread.Sleep(100);
    }
}
