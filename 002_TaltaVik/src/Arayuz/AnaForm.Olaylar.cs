/*
 * Nested helpers of the main form handle screen events, the manual company-entry dialog, copying
 * package status to the clipboard, paging a printed tracking overview, and a workflow request
 * record. The event handlers redraw the progress gauge and resize it to the height the drawing
 * reports. They also keep the four step checkboxes and the step selector's Secili set matching
 * each other. The print helper keeps its row and note positions in fields between PrintPage calls,
 * so each page resumes where the last one stopped. Istek records the earliest month in which each
 * company was dropped, and uses that month to filter the later months.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TaltaVik.Imza;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm {
    /// <summary>Ekrandaki gösterge, not listesi, adım kutuları, günlük ve filtre olayları.</summary>
    private sealed partial class EkranOlaylari
    {
        /// <summary>
        /// Draws a top border line, then the gauge in a box starting at y=8. GostergeCiz returns
        /// the height it used, and the control is resized only when that height plus 6 differs from
        /// the current height by more than 2 pixels.
        /// </summary>
        internal void GostergeCizimi(object? sender, PaintEventArgs e)
        {
            using (var kalem = new Pen(Tema.Cizgi2))
                e.Graphics.DrawLine(kalem, 0, 0, ekran._gosterge.Width, 0);
            using var normal = new Font("Segoe UI", 8f);
            using var kalin = new Font("Segoe UI", 8f, FontStyle.Bold);
            float yukseklik = GostergeCiz(e.Graphics, new RectangleF(2f, 8f, ekran._gosterge.Width - 4, 60f), normal, kalin);
            // Example: a drawn height of 40 gives a target of 46, so a control 47 high is left
            // alone, while one 60 high becomes 46.
            if (Math.Abs(yukseklik + 6f - ekran._gosterge.Height) > 2f)
                ekran._gosterge.Height = (int)yukseklik + 6;
        }

        internal void GostergeYenile(object? sender, EventArgs e) => ekran._gosterge.Invalidate();

        internal void NotListesiBoyutlandi(object? sender, EventArgs e)
        {
            // The last column gets the client width minus 385, but never less than 200. A client
            // width of 700 gives 315, and 500 gives 200.
            if (ekran._notListesi.Columns.Count == 4)
                ekran._notListesi.Columns[3].Width = Math.Max(200, ekran._notListesi.ClientSize.Width - 385);
        }

        /// <summary>
        /// Stores the checked steps as indexes 0–3 in the selector's set and repaints it.
        /// AdimKutulariniDoldur does the reverse, so whichever side changes, the other can be
        /// brought back into line.
        /// </summary>
        internal void AdimSeciminiAktar()
        {
            ekran._adimSec.Secili.Clear();
            for (int i = 0; i < 4; i++)
                if (adimlar[i].Checked) ekran._adimSec.Secili.Add(i);
            ekran._adimSec.Invalidate();
        }

        internal void AdimKutusuDegisti(object? sender, EventArgs e) => AdimSeciminiAktar();

        /// <summary>
        /// The step selector is enabled or disabled together with step 1.
        /// </summary>
        internal void Adim1EtkinlikDegisti(object? sender, EventArgs e) =>
            ekran._adimSec.Enabled = ekran._adim1.Enabled;

        internal void AdimKutulariniDoldur()
        {
            for (int i = 0; i < 4; i++)
                adimlar[i].Checked = ekran._adimSec.Secili.Contains(i);
        }

        internal void GunlukTikla(object? sender, EventArgs e)
        {
            ekran._logPanel.Visible = !ekran._logPanel.Visible;
            ekran._gunluk.Text = ekran._logPanel.Visible ? "Günlüğü gizle" : "Günlük";
        }

        internal void FiltreDegisti(object? sender, EventArgs e) => ekran.FiltreUygula();

        /// <summary>
        /// Every row's period is recomputed before a single repaint, so the table never shows some
        /// rows updated and others not.
        /// </summary>
        internal void DonemleriYenile(object? sender, EventArgs e)
        {
            foreach (TSatir satir in ekran._satirlar)
                ekran.DonemHesapla(satir);
            ekran._tablo.Invalidate();
        }
    }

    /// <summary>Elle mükellef girişi penceresinin denetimleri.</summary>
    private sealed class ElleGiris
    {
        /// <summary>
        /// These fields are filled by the code that builds the dialog; the handlers below assume
        /// they are all assigned.
        /// </summary>
        public Form f = null!;
        public Label hata = null!;
        public Label ad = null!;
        public AnaForm ekran = null!;
        public TextBox kimlik = null!;
        public DateTimePicker bas = null!;
        public DateTimePicker bit = null!;
        public TextBox parca = null!;
        public CheckBox kb = null!;
        public CheckBox yb = null!;

        internal Label Etiket(string t, int y)
        {
            var etiket = new Label { Text = t, Left = 16, Top = y + 4, AutoSize = true, ForeColor = YaziAna };
            f.Controls.Add(etiket);
            return etiket;
        }

        internal void KimlikDegisti(object? sender, EventArgs e)
        {
            hata.Text = "";
            // Clears any earlier error and shows the short name of the first row whose identity
            // equals the trimmed input, or nothing when no row matches.
            ad.Text = ekran._satirlar.FirstOrDefault(x => x.S.Kimlik == kimlik.Text.Trim())?.S.KisaAd ?? "";
        }

        internal void TamamTikla(object? sender, EventArgs e)
        {
            // The checks run in order and only the first failing message is shown. The identity
            // must be 10 or 11 digits, and the start date must not be after the end date, compared
            // without time. ParcaNolari must yield at least one part number, and KB or YB must be
            // checked.
            hata.Text = !Regex.IsMatch(kimlik.Text.Trim(), "^\\d{10,11}$") ? "10 haneli VKN ya da 11 haneli TCKN girin."
                : bas.Value.Date > bit.Value.Date ? "Başlangıç ayı bitiş ayından sonra olamaz."
                : ParcaNolari(parca.Text).Count == 0 ? "En az bir parça numarası girin (ör. 000000)."
                : !kb.Checked && !yb.Checked ? "KB ya da YB'den en az birini seçin."
                : "";
            // The dialog closes with OK only when every check passed; otherwise it stays open
            // showing the message.
            if (hata.Text.Length == 0)
                f.DialogResult = DialogResult.OK;
        }
    }

    /// <summary>GİB paket durumlarını panoya kopyalar.</summary>
    private sealed class PaketDurumlari
    {
        public string kimlik = null!;
        public List<(string, PaketSonuc, string)> sonuclar = null!;

        /// <summary>
        /// Builds a header with the identity and the current time, then one tab-separated line per
        /// package with its status. The middle PaketSonuc item is not used here.
        /// </summary>
        internal void Kopyala(object? sender, EventArgs e)
        {
            var metin = new StringBuilder($"GİB paket durumu — {kimlik} — {DateTime.Now:dd.MM.yyyy HH:mm}\r\n");
            foreach (var (paket, _, durum) in sonuclar)
                metin.Append(paket).Append('\t').Append(durum).Append("\r\n");
            Clipboard.SetText(metin.ToString());
        }
    }

    /// <summary>Takip çizelgesinin ve notlarının sayfa sayfa yazdırılması.</summary>
    private sealed class TakipYazdirma
    {
        /// <summary>
        /// sayfa, sira, notBasligi and notSira carry progress across pages. Nothing here resets
        /// them, so each print run must start with them at zero.
        /// </summary>
        public int sayfa;
        public Takip t = null!;
        public Font baslikF = null!;
        public SolidBrush siyah = null!;
        public Font normal = null!;
        public SolidBrush gri = null!;
        public Font kalin = null!;
        public int sira;
        public Font kucuk = null!;
        public Pen cizgi = null!;
        public bool notBasligi;
        public int notSira;

        /// <summary>
        /// Only page 1 draws the title, the counts line and the gauge. Every page that still has
        /// rows repeats the column header, then draws company rows while a full 28-point row fits
        /// above the bottom margin.
        /// </summary>
        internal void SayfaYazdir(object? sender, PrintPageEventArgs e)
        {
            Graphics g = e.Graphics!;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            Rectangle m = e.MarginBounds;
            float y = m.Top;
            sayfa++;
            if (sayfa == 1)
            {
                g.DrawString(TakipBaslik(t), baslikF, siyah, m.Left, y);
                y += 26f;
                g.DrawString(string.Join("     ", TakipSayilar(t).Select(x => $"{x.Etiket}: {x.Sayi}")), normal, gri, m.Left, y);
                y += 20f;
                y += GostergeCiz(g, new RectangleF(m.Left, y, m.Width, 40f), normal, kalin) + 6f;
            }
            float adGen = 230f, siraGen = 200f;
            // The name and next-step columns take 230 and 200 points, and the rest is split across
            // 12 months. A margin width of 650 gives (650-430)/12 ≈ 18.3 points per month.
            float ayGen = (m.Width - adGen - siraGen) / 12f;
            float satirY = 28f;
            if (sira < t.Satirlar.Count)
            {
                g.DrawString("Şirket", kalin, gri, m.Left + 2, y + 4f);
                for (int ay = 0; ay < 12; ay++)
                {
                    using var orta = new StringFormat { Alignment = StringAlignment.Center };
                    g.DrawString((ay + 1).ToString("00"), kalin, gri, new RectangleF(m.Left + adGen + ay * ayGen, y + 4f, ayGen, 16f), orta);
                }
                g.DrawString("Sıradaki", kalin, gri, m.Left + adGen + 12f * ayGen + 6f, y + 4f);
                y += 22f;
                g.DrawLine(Pens.Gray, m.Left, y, m.Right, y);
                while (sira < t.Satirlar.Count && y + satirY <= m.Bottom)
                {
                    TSatir satir = t.Satirlar[sira];
                    g.DrawString(MetinUzanti.Truncate(satir.S.KisaAd, 38), normal, siyah, new RectangleF(m.Left + 2, y + 1f, adGen - 4f, 14f));
                    g.DrawString(satir.S.Kimlik, kucuk, gri, m.Left + 2, y + 15f);
                    for (int ay = 0; ay < 12; ay++)
                        HucreCiz(g, new RectangleF(m.Left + adGen + ay * ayGen, y, ayGen, satirY), satir.Aylar[ay].Tur, satir.Aylar[ay].Harf, kalin, 2.5f);
                    // Next-step text containing "düzelt" takes the colour of Turler[(int)HTur.Hata], "Tamam"
                    // takes Turler[(int)HTur.Tamam], and anything else is dark grey.
                    using var firca = new SolidBrush(satir.Siradaki.Contains("düzelt") ? Turler[(int)HTur.Hata].Yazi
                        : satir.Siradaki == "Tamam" ? Turler[(int)HTur.Tamam].Yazi
                        : Color.FromArgb(60, 60, 58));
                    g.DrawString(satir.Siradaki, normal, firca, new RectangleF(m.Left + adGen + 12f * ayGen + 6f, y + 6f, siraGen - 6f, 14f));
                    y += satirY;
                    g.DrawLine(cizgi, m.Left, y, m.Right, y);
                    sira++;
                }
            }
            // Notes start only after every company row has been printed.
            if (sira >= t.Satirlar.Count && t.Notlar.Count > 0)
            {
                // The "Notlar" heading is drawn only when more than 40 points remain; otherwise it
                // and all notes move to the next page.
                if (!notBasligi && y + 40f < m.Bottom)
                {
                    y += 12f;
                    g.DrawString("Notlar", kalin, gri, m.Left, y);
                    y += 18f;
                    notBasligi = true;
                }
                while (notBasligi && notSira < t.Notlar.Count)
                {
                    TNot not = t.Notlar[notSira];
                    string metin = $"{not.Sirket} · {not.Aylar}: {not.Metin}";
                    float yukseklik = g.MeasureString(metin, normal, m.Width - 40).Height;
                    // A note that would cross the bottom margin is not split; it starts the next
                    // page.
                    if (y + yukseklik > m.Bottom) break;
                    HucreCiz(g, new RectangleF(m.Left, y - 1f, 26f, 17f), not.Tur, not.No, kalin, 1f);
                    using var firca = new SolidBrush(Turler[(int)not.Tur].Yazi);
                    g.DrawString(metin, normal, firca, new RectangleF(m.Left + 34, y, m.Width - 40, yukseklik));
                    y += yukseklik + 4f;
                    notSira++;
                }
            }
            // Another page is requested while company rows remain, or while notes exist and some
            // are still unprinted.
            e.HasMorePages = sira < t.Satirlar.Count || t.Notlar.Count > 0 && notSira < t.Notlar.Count;
        }
    }

    partial record Istek(List<int> Aylar, List<AkisSatiri> Satirlar, List<TaltaVik.Servis.Sirket> Secili, Dictionary<string, int> Dustu,
        AnaForm Ekran,
        bool Adim1, int Yil, bool Adim2, bool Adim3, bool Adim4, TaltaVik.Imza.IImzaci Imzaci, string Donem)
    {
        /// <summary>
        /// Yields a new row for the company for every requested month.
        /// </summary>
        public IEnumerable<AkisSatiri> SirketAylari(TaltaVik.Servis.Sirket s) =>
            Aylar.Select(a => new AkisSatiri(s, a));
        /// <summary>
        /// Finds the existing row for the company and month; First throws when there is none.
        /// </summary>
        public AkisSatiri AkisSatiriBul(TaltaVik.Servis.Sirket s, int ay) =>
            Satirlar.First(x => x.S.Kimlik == s.Kimlik && x.Ay == ay);
        /// <summary>
        /// Keeps companies never dropped, or dropped in a later month. A company dropped at month 3
        /// is kept for months 1 and 2 and excluded from 3 on.
        /// </summary>
        public List<TaltaVik.Servis.Sirket> Dusmeyenler(int ay) =>
            Secili.Where(s => !Dustu.TryGetValue(s.Kimlik, out int d) || ay < d).ToList();
        public void Dusur(TaltaVik.Servis.Sirket s, int ay, int adim, string neden)
        {
            // Only the earliest drop month is kept. The reason is stored in that month's step
            // slot, shown as the company status, and marked on the month as an error with the
            // leading marks and spaces trimmed.
            if (!Dustu.ContainsKey(s.Kimlik) || Dustu[s.Kimlik] > ay) Dustu[s.Kimlik] = ay;
            AkisSatiriBul(s, ay).Adim[adim] = neden;
            Ekran.SirketDurumu(s, $"{ay:00}: {neden}");
            Ekran.AyDurumu(s, ay, HTur.Hata, neden.TrimStart('✖', '⛔', ' '));
        }
        public bool DusmediMi(AkisSatiri x) =>
            Dusmeyenler(x.Ay).Any(s => s.Kimlik == x.S.Kimlik);
        /// <summary>
        /// A row is a problem when its company was dropped in that month or earlier, or when any
        /// step text starts with ✖, ⛔ or ⏳.
        /// </summary>
        public bool SorunluMu(AkisSatiri x) =>
            (Dustu.TryGetValue(x.S.Kimlik, out int d) && x.Ay >= d)
            || x.Adim.Any(a => a.StartsWith('✖') || a.StartsWith('⛔') || a.StartsWith('⏳'));
        public bool SorunsuzMu(AkisSatiri x) => !SorunluMu(x);
    }
}
