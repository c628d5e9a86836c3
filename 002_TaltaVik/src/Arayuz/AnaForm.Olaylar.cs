/*
 * Nested helpers of the main form handle screen events, the manual company-entry dialog and a
 * workflow request record. The event handlers redraw the progress gauge and resize it to the
 * height the drawing reports. They also keep the four step checkboxes and the step selector's
 * Secili set matching each other. Istek records the earliest month in which each company was
 * dropped, and uses that month to filter the later months.
 */
using System.Drawing;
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
