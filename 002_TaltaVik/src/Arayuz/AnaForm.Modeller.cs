/*
 * Holds the main form's nested row models and drawing helpers. KSatir collects the stage results
 * for one company and month, and OrnekSatirEkle builds one from stage tuples and adds it to the sample rows. TSatir and
 * Hucre hold a company's twelve month cells for the progress grid. SutunHarfi and XlsxHucresi write spreadsheet
 * inline-string cell XML. Rozet is a pill-shaped badge control with a coloured dot and text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm
{
    private record SertifikaSecenegi(X509Certificate2 Sertifika, string Metin)
    {
        /// <summary>
        /// A ComboBox or ListBox shows an item's ToString, so the list displays Metin instead of
        /// the certificate's own text.
        /// </summary>
        public override string ToString() => Metin;
    }

    private sealed record KayitHucre(
        string K, long D, int Ay, HTur Tur,
        string Ipucu, string Is, string Not);
    private sealed record TakipKaydi(DateTime Zaman, List<KayitHucre> Hucreler);
    internal sealed record KAsama(string Ad, string Durum, KSonuc Sonuc);

    internal sealed class KSatir
    {
        public KSatir(Sirket s, int ay)
        {
            S = s; Ay = ay; Asamalar = new();
            Uyarilar = new(); Bilgiler = new();
            Siradaki = ""; ParcaEkleri = new();
        }

        public Sirket S { get; }
        public int Ay { get; }
        public List<KAsama> Asamalar { get; }
        public List<string> Uyarilar { get; }
        public List<string> Bilgiler { get; }
        public string Siradaki { get; set; }

        public List<string> ParcaEkleri { get; }

        public bool GarbebexImzali { get; set; }
        public bool GarbebexGibOnayli { get; set; }

        public bool KlasordeImzali { get; set; }
        /// <summary>
        /// Enumerable.All returns true for an empty list, so a row with no stages counts as passed.
        /// </summary>
        public bool Gecti => Asamalar.All(a => a.Sonuc == KSonuc.Gecti);
        /// <summary>
        /// When Gecti is false, First needs at least one stage whose result is Takildi, otherwise
        /// it throws InvalidOperationException.
        /// </summary>
        public string Ozet => Gecti
            ? (Siradaki.Length > 0 ? "HAZIR — sıradaki: " + Siradaki : "TAMAMLANDI")
            : "TAKILDI — " + Asamalar.First(a => a.Sonuc == KSonuc.Takildi).Durum;
    }

    /// <summary>
    /// Turns a zero-based column index into one letter, for example 0 gives "A" and 2 gives "C".
    /// </summary>
    internal static string SutunHarfi(int i) => ((char)('A' + i)).ToString();

    /// <summary>
    /// Writes one cell with a reference such as "C4" (sut 2, sat 4) and style index stil. The text
    /// is XML-escaped, and xml:space="preserve" keeps its leading and trailing spaces.
    /// </summary>
    internal static string XlsxHucresi(int sut, int sat, string metin, int stil)
        => $"<c r=\"{SutunHarfi(sut)}{sat}\" t=\"inlineStr\" s=\"{stil}\"><is><t xml:space=\"preserve\">{System.Security.SecurityElement.Escape(metin)}</t></is></c>";

    private static void OrnekSatirEkle(Sirket s, int ay,
        (string Ad, string Durum, KSonuc Sonuc)[] asamalar, ref OrnekSatirlar ornekler)
    {
        var k = new KSatir(s, ay);
        foreach (var (Ad, Durum, Sonuc) in asamalar)
            k.Asamalar.Add(new KAsama(Ad, Durum, Sonuc));
        // Only the last stage can become Siradaki, and only when its status starts with ○ or ⏳.
        // For example, a last stage ("İmza", "○ …") gives "İmza". An empty array gives "".
        k.Siradaki = asamalar.Length == 0
            ? ""
            : asamalar[^1].Durum.StartsWith('○') || asamalar[^1].Durum.StartsWith('⏳') ? asamalar[^1].Ad : "";
        ornekler.Satirlar.Add(k);
    }

    internal sealed class TSatir
    {
        public TSatir(Sirket s)
        {
            S = s;
            // Twelve slots, one per month. They stay null until they are filled.
            Aylar = new Hucre[12];
            Siradaki = "";
            Donem = "";
            DonemIpucu = "";
        }

        public Sirket S { get; }
        public Hucre[] Aylar { get; }
        public string Siradaki { get; set; }
        public bool Secili { get; set; }
        public string Donem { get; set; }
        public string DonemIpucu { get; set; }
    }

    internal sealed partial record TNot(string No, string Sirket, string Aylar,
        string Metin, HTur Tur, string Kimlik = "");

    internal sealed record Hucre(HTur Tur, string Harf, string Ipucu, string Is,
        string Not = null);

    private sealed class AkisSatiri
    {
        /// <summary>
        /// Adim always has five slots, and each starts as an empty string.
        /// </summary>
        public AkisSatiri(Sirket s, int ay) { S = s; Ay = ay; Adim = new[] { "", "", "", "", "" }; Not = ""; }
        public Sirket S { get; }
        public int Ay { get; }
        public string[] Adim { get; }
        public string Not { get; set; }
    }

    internal sealed class Rozet : Control
    {
        private Color _nokta = Color.Gray;
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Color Nokta { get => _nokta; set { _nokta = value; Invalidate(); } }

        public Rozet()
        {
            // With user painting and double buffering, OnPaint draws the whole badge without
            // flicker, and a transparent BackColor is allowed.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Height = 26;
            Cursor = Cursors.Hand;
            Margin = new Padding(6, 0, 0, 0);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The extra 30 pixels cover the dot at x 10–17, the text start at x 21, and some right
            // padding.
            Width = TextRenderer.MeasureText(Text, Font).Width + 30;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel inset lines the one-pixel border up with the pixel grid, and a radius
            // of half the height rounds the ends fully.
            var r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using var yol = AnaForm.YuvarlakYol(r, r.Height / 2f);
            using var kalem = new Pen(Color.FromArgb(195, 203, 211));
            using var dolgu = new SolidBrush(Color.FromArgb(185, 255, 255, 255));
            g.FillPath(dolgu, yol); g.DrawPath(kalem, yol);
            using var p = new SolidBrush(_nokta);
            g.FillEllipse(p, 10, Height / 2f - 3.5f, 7, 7);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(21, 0, Width - 24, Height),
                Color.FromArgb(61, 72, 82), TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
    }
}
