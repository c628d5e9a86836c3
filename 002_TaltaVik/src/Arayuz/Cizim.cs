/*
 * The drawn controls of the main window: the shared colours and shapes (Tema), the rounded white
 * panel (Kart), the summary card with its icon (OzetKart) and the segmented selector (Segment)
 * behind the filter, year and step pickers. Each paints itself; Segment raises Degisti when a
 * click changes its selection.
 */
using System.Drawing.Drawing2D;

namespace TaltaVik.Arayuz;

/// <summary>
/// Holds the colours shared by the drawn controls and two drawing helpers; Kart, Segment and
/// LisansForm read these colours directly.
/// </summary>
internal static class Tema
{
    public static readonly Color Cizgi = Color.FromArgb(0xE1, 0xE6, 0xEB);
    public static readonly Color Cizgi2 = Color.FromArgb(0xEE, 0xF1, 0xF4);
    public static readonly Color Vurgu = Color.FromArgb(0x1E, 0x3A, 0x6E);
    public static readonly Color Yazi = Color.FromArgb(0x1F, 0x29, 0x37);
    public static readonly Color Soluk = Color.FromArgb(0x6B, 0x72, 0x80);
    public static readonly Color Secili = Color.FromArgb(0xEA, 0xF2, 0xFD);
    public static readonly Color SegmentZemin = Color.FromArgb(0xF1, 0xF3, 0xF5);

    /// <summary>A few fading lines along the control's bottom edge (alt) or top edge.</summary>
    public static void HafifGolge(Graphics g, Control c, bool alt)
    {
        // Draws four one-pixel lines with alpha 32, 24, 16 and 8, so the shade fades away from the
        // edge: with alt they sit at Height-1 up to Height-4, otherwise at rows 0 to 3.
        for (int i = 0; i < 4; i++)
        {
            using var kalem = new Pen(Color.FromArgb(32 - i * 8, 0, 0, 0));
            int y = alt ? c.Height - 1 - i : i;
            g.DrawLine(kalem, 0, y, c.Width, y);
        }
    }

    /// <summary>
    /// Callers own the returned path; every caller here disposes it with using.
    /// </summary>
    public static GraphicsPath Yuvarlak(RectangleF r, float yaricap) => AnaForm.YuvarlakYol(r, yaricap);
}

/// <summary>Köşeleri yuvarlatılmış beyaz kart.</summary>
internal class Kart : Panel
{
    public float Yaricap { get; set; } = 12f;

    public Kart()
    {
        // UserPaint with AllPaintingInWmPaint leaves all drawing to OnPaint, and
        // SupportsTransparentBackColor is what allows the Transparent BackColor below, so the
        // parent shows outside the rounded corners.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset and 1.5-pixel shrink keep the one-pixel border stroke inside the
        // control, so its right and bottom edges are not clipped.
        using (var yol = Tema.Yuvarlak(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), Yaricap))
        using (var kalem = new Pen(Tema.Cizgi))
        {
            e.Graphics.FillPath(Brushes.White, yol);
            e.Graphics.DrawPath(kalem, yol);
        }
        // Calling base last lets any Paint handlers or derived drawing land on top of the white
        // card.
        base.OnPaint(e);
    }
}

/// <summary>Özet kartı: solda renkli zeminli ikon, yanında başlık, değer ve değerin yanında alt metin.</summary>
internal sealed class OzetKart : Kart
{
    /// <summary>
    /// Only Deger and Alt repaint when set; Baslik, Ikon and the icon colours show up at the next
    /// paint.
    /// </summary>
    private string _deger = "0", _alt = "";
    public string Baslik { get; set; } = "";
    public string Ikon { get; set; } = "";
    public Color IkonZemin { get; set; }
    public Color IkonRenk { get; set; }
    public string Deger { get => _deger; set { _deger = value; Invalidate(); } }
    public string Alt { get => _alt; set { _alt = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // A 38-pixel icon square, vertically centred: for a Height of 64 its top is at 13.
        var ikon = new Rectangle(12, (Height - 38) / 2, 38, 38);
        using (var yol = Tema.Yuvarlak(ikon, 10f)) using (var f = new SolidBrush(IkonZemin)) g.FillPath(f, yol);
        using (var ikonYazi = new Font("Segoe MDL2 Assets", 13f))
            TextRenderer.DrawText(g, Ikon, ikonYazi, ikon, IkonRenk, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        using var kucuk = new Font(Font.FontFamily, 8.25f);
        using var buyuk = new Font(Font.FontFamily, 15f, FontStyle.Bold);
        TextRenderer.DrawText(g, Baslik, kucuk, new Point(60, Height / 2 - 22), Tema.Soluk);
        TextRenderer.DrawText(g, Deger, buyuk, new Point(58, Height / 2 - 5), Tema.Yazi);
        // Alt follows the value's measured width and sits 9 pixels lower; if Deger measures 40
        // pixels, Alt starts at x = 98.
        TextRenderer.DrawText(g, Alt, kucuk, new Point(58 + TextRenderer.MeasureText(Deger, buyuk).Width, Height / 2 + 4), Tema.Soluk);
    }
}

/// <summary>
/// Sekmeli seçici: yan yana öğeler, seçili olanlar beyaz zeminle çizilir. Coklu değilse tıklanan
/// öğe tek seçim olur, Coklu ise tıklanan öğe açılıp kapanır.
/// </summary>
internal sealed class Segment : Control
{
    public List<string> Ogeler { get; } = [];
    /// <summary>
    /// Selected indexes into Ogeler, kept sorted and without duplicates.
    /// </summary>
    public SortedSet<int> Secili { get; } = [];
    public bool Coklu { get; set; }
    public Color Arka { get; set; } = Tema.SegmentZemin;
    public event Action? Degisti;

    public Segment()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Height = 30;
        Cursor = Cursors.Hand;
    }

    public void Ayarla(IEnumerable<string> ogeler)
    {
        Ogeler.Clear();
        Ogeler.AddRange(ogeler);
        // Drops selections that no longer have an item: with {2} selected and a new two-item list,
        // the set becomes empty. Degisti is not raised here.
        Secili.RemoveWhere(i => i >= Ogeler.Count);
        Boyutla();
    }

    public void Yaz(int i, string metin)
    {
        // Replaces one item's text in place; an index outside Ogeler throws, and the selection is
        // left as it was.
        Ogeler[i] = metin;
        Boyutla();
    }

    /// <summary>
    /// Each segment is its text width plus 18 pixels; Boyutla, OnPaint and OnMouseClick all use
    /// this, so drawing and hit-testing agree.
    /// </summary>
    private int Genislik(int i) => TextRenderer.MeasureText(Ogeler[i], Font).Width + 18;

    private void Boyutla()
    {
        // Adds a 3-pixel margin on each side: texts measuring 40 and 60 give 58 + 78 + 6 = 142.
        Width = Enumerable.Range(0, Ogeler.Count).Sum(Genislik) + 6;
        Invalidate();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // A new font changes every text width, so the control is resized.
        Boyutla();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var yol = Tema.Yuvarlak(new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8f))
        using (var f = new SolidBrush(Arka)) g.FillPath(f, yol);
        // Segments are laid out from x = 3, each advancing by its own width, in the same walk as
        // the click test.
        for (int i = 0, x = 3; i < Ogeler.Count; x += Genislik(i++))
        {
            // Leaves 3 pixels above and 4 below, so a 30-pixel control gives 23-pixel segments.
            var r = new Rectangle(x, 3, Genislik(i), Height - 7);
            if (Secili.Contains(i))
                using (var yol = Tema.Yuvarlak(r, 6f)) using (var kalem = new Pen(Tema.Cizgi)) { g.FillPath(Brushes.White, yol); g.DrawPath(kalem, yol); }
            TextRenderer.DrawText(g, Ogeler[i], Font, r, !Enabled ? SystemColors.GrayText : Secili.Contains(i) ? Tema.Yazi : Tema.Soluk,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        for (int i = 0, x = 3; i < Ogeler.Count; x += Genislik(i++))
        {
            // Only X is tested; clicks in the side margins match no segment and change nothing.
            if (e.X < x || e.X >= x + Genislik(i)) continue;
            // In single mode, clicking the already selected item still re-selects it and raises
            // Degisti. In multi mode, Remove returning false means the item was not selected, so
            // it is added.
            if (!Coklu) { Secili.Clear(); Secili.Add(i); }
            else if (!Secili.Remove(i)) Secili.Add(i);
            Invalidate();
            Degisti?.Invoke();
            return;
        }
    }
}
