/*
 * Builds the main window entirely in code. It lays out a header band, a login row, summary cards,
 * the company table with its search and filter bar, notes, a hidden log, the bottom action bar and
 * a status strip. It then links the year selector and the step selector to their underlying
 * controls. Each pair is synced both ways, so changing either side updates the other. Handlers are
 * attached only after the controls they reference exist, and the closing calls fill notes,
 * summaries and badges from the finished layout.
 */
using System.Windows.Forms;
using TaltaVik.Sunucu;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    void GorunumKur(MenuStrip menu)
    {
        BackColor = Color.FromArgb(220, 225, 230); BackgroundImageLayout = ImageLayout.None;
        DoubleBuffered = true; ForeColor = YaziAna;
        // Runs once now so the first paint has a background, then again on every resize.
        MetalYenile();
        Resize += (_, _) => MetalYenile();

        // Açılır menü: ana menünün altına yazılmasın diye bağlam menüsüne aktarılıyor.
        var ayarMenu = new ContextMenuStrip();
        // Copied to an array first: Mono's Add leaves the item in the old menu too, so a loop until it is empty never ends.
        ayarMenu.Items.AddRange(menu.Items.Cast<ToolStripItem>().ToArray());

        var bant = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.FromArgb(233, 237, 241) };
        bant.Paint += (_, e) => Tema.HafifGolge(e.Graphics, bant, true);
        // Invalidating on resize repaints the shadow across the whole new width instead of only
        // the exposed strip.
        bant.Resize += (_, _) => bant.Invalidate();
        var baslik = new Label { Text = "e-Defter takip", AutoSize = true, Location = new Point(60, 8),
            ForeColor = YaziAna, BackColor = Color.Transparent, Font = new Font("Segoe UI Semibold", 12.5f) };
        _altBaslik.AutoSize = true; _altBaslik.Location = new Point(62, 37);
        _altBaslik.ForeColor = YaziIkinci; _altBaslik.BackColor = Color.Transparent;
        _altBaslik.Font = new Font("Segoe UI", 8.25f);
        _yilSec.Location = new Point(340, 16); _yilSec.Font = new Font("Segoe UI", 9f);
        _yilSec.Arka = Color.FromArgb(150, 255, 255, 255);
        YilSeciciniKur();
        // Rebuilds the same year set as YilSeciciniKur so the clicked index maps back to the right
        // year. For example, with the current year 2025 and Yil 2021 the list is 2021, 2023, 2024,
        // 2025, so index 0 sets 2021.
        _yilSec.Degisti += () =>
        {
            // Ignores a change that leaves nothing selected, so an empty selection never indexes
            // the list.
            if (_yilSec.Secili.Count == 0) return;
            int simdi = DateTime.Now.Year;
            var yillar = new SortedSet<int> { simdi - 2, simdi - 1, simdi, Yil }.ToList();
            _yil.Value = yillar[_yilSec.Secili.First()];
        };
        // Re-renders the year options whenever the numeric year changes, so a year outside the
        // last three stays visible and selected.
        _yil.ValueChanged += (_, _) => YilSeciciniKur();
        _yil.EnabledChanged += (_, _) => RozetleriGuncelle();
        _ipucu.SetToolTip(_yilSec, "Mali yıl");

        var sagBolge = Akis(DockStyle.Right, Color.Transparent); sagBolge.Padding = new Padding(0, 18, 14, 0);
        foreach (var rozet in new[] { _rGarbebex, _rImza, _rGib }) { rozet.Font = new Font("Segoe UI", 8.25f); sagBolge.Controls.Add(rozet); }
        _ayarBtn.Text = "\uE713"; _ayarBtn.Font = new Font("Segoe MDL2 Assets", 11f);
        _ayarBtn.ForeColor = YaziIkinci;
        _ayarBtn.FlatStyle = FlatStyle.Flat; _ayarBtn.FlatAppearance.BorderSize = 0;
        _ayarBtn.BackColor = Color.Transparent;
        _ayarBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(120, 255, 255, 255);
        _ayarBtn.FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 255, 255, 255);
        _ayarBtn.Size = new Size(30, 28); _ayarBtn.Margin = new Padding(10, -1, 0, 0);
        _ayarBtn.Cursor = Cursors.Hand; _ayarBtn.UseVisualStyleBackColor = false;
        _ayarBtn.Click += (_, _) => ayarMenu.Show(_ayarBtn, new Point(0, _ayarBtn.Height));
        _ipucu.SetToolTip(_ayarBtn, "Menü ve ayarlar");
        sagBolge.Controls.Add(_ayarBtn);
        // The Garbebex badge only toggles the login row. Connecting is done by the Bağlan button.
        _rGarbebex.Click += (_, _) => _girisSatiri.Visible = !_girisSatiri.Visible;
        _rImza.Click += (_, _) => ImzaAyarlari();
        _rGib.Click += (_, _) => AyarlarAc();
        _ipucu.SetToolTip(_rGarbebex, "Garbebex bağlantısı. Tıklayın: giriş bilgilerini göster/gizle.");
        _ipucu.SetToolTip(_rImza, "İmza sertifikası. Tıklayın: sertifika seçimi.");
        _ipucu.SetToolTip(_rGib, "GİB'e doğrudan gönderim (Ayarlar). Tıklayın: Ayarlar.");
        bant.Controls.AddRange(new Control[] { baslik, _altBaslik, _yilSec, sagBolge });

        _girisSatiri.Dock = DockStyle.Top; _girisSatiri.Height = 58;
        _girisSatiri.BackColor = Color.Transparent; _girisSatiri.Padding = new Padding(16, 10, 16, 0);
        var girisKart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(8, 7, 12, 4) };
        var girisAkis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.White };
        Dugmele(_baglan, "Bağlan", true);
        _hatirla.Margin = new Padding(10, 6, 0, 0); _hatirla.BackColor = Color.White;
        foreach (Control kutu in new Control[] { _musteriNo, _kullanici, _parola }) kutu.Margin = new Padding(4, 3, 0, 0);
        girisAkis.Controls.AddRange(new Control[] { Yazi("Garbebex girişi", YaziAna), Yazi("Müşteri No"), _musteriNo,
            Yazi("Kullanıcı"), _kullanici, Yazi("Parola"), _parola, _hatirla, _baglan });
        girisKart.Controls.Add(girisAkis); _girisSatiri.Controls.Add(girisKart);

        // Özet kartları: her biri ikonlu, renkli bir rozet.
        var ozetSatiri = new TableLayoutPanel { Dock = DockStyle.Top, Height = 78, ColumnCount = 5, RowCount = 1,
            Padding = new Padding(14, 12, 14, 0), BackColor = Color.Transparent };
        ozetSatiri.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        string[] ozetIkon = { "\uE73E", "\uE823", "\uE7BA", "\uE8F1", "\uE916" };
        Color[] ozetZemin = { Color.FromArgb(220, 252, 231), Color.FromArgb(219, 234, 254),
            Color.FromArgb(255, 228, 230), Color.FromArgb(237, 233, 254), Color.FromArgb(238, 241, 244) };
        Color[] ozetRenk = { Color.FromArgb(21, 128, 61), Color.FromArgb(29, 78, 216),
            Color.FromArgb(190, 18, 60), Color.FromArgb(109, 40, 217), Color.FromArgb(75, 85, 99) };
        string[] ozetBaslik = { "Tamamlanan", "Sırada", "Hatalı", "Başka imza", "Önceki ayı bekleyen" };
        // The four arrays are parallel and read by the same index i. Each card gets 20% of the
        // width, with 2px outer margins at the ends and 5px between neighbours.
        for (int i = 0; i < 5; i++)
        {
            ozetSatiri.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            _ozet[i] = new OzetKart { Dock = DockStyle.Fill, Margin = new Padding(i == 0 ? 2 : 5, 0, i == 4 ? 2 : 5, 0),
                Baslik = ozetBaslik[i], Ikon = ozetIkon[i], IkonZemin = ozetZemin[i], IkonRenk = ozetRenk[i] };
            ozetSatiri.Controls.Add(_ozet[i], i, 0);
        }

        TabloKur();
        var tabloSaydam = Saydam(DockStyle.Fill, new Padding(16, 10, 16, 0));
        var tabloKart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 6) };
        var filtreBolge = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.White,
            Padding = new Padding(0, 4, 0, 0) };
        var sol = Akis(DockStyle.Left, Color.White);
        // Şirket aramak için kutu: simgesi içeride (arama-boşluk-yazı), hiçbir şey üst üste gelmiyor.
        var aramaKutu = new Kart { Size = new Size(220, 30), Padding = new Padding(26, 7, 8, 0), Yaricap = 9,
            Margin = new Padding(0) };
        // Draws the search glyph in the box's left 26 pixels (x 6 to 26), the same width as the
        // left padding, so the docked text box starts right after the icon.
        aramaKutu.Paint += (_, e) =>
        {
            using var ikonYazi = new Font("Segoe MDL2 Assets", 8.5f);
            TextRenderer.DrawText(e.Graphics, "\uE721", ikonYazi, new Rectangle(6, 0, 20, 29), YaziSoluk,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        _ara.PlaceholderText = "Şirket ara"; _ara.BorderStyle = BorderStyle.None; _ara.Dock = DockStyle.Fill;
        _ara.BackColor = Color.White;
        aramaKutu.Controls.Add(_ara);
        // Tablodaki şirketleri duruma göre süzmek için sekme bandı.
        _suzgec.Ayarla(new[] { "Tümü 0", "Hatalı 0", "Sırada 0", "Tamam 0" });
        _suzgec.Secili.Add(0);
        _suzgec.Margin = new Padding(10, 0, 0, 0);
        _ipucu.SetToolTip(_suzgec, "Tabloyu süz: tümü, hatası olanlar, işi sırada olanlar ya da tamamlananlar.");
        sol.Controls.AddRange(new Control[] { aramaKutu, _suzgec });
        var sag = Akis(DockStyle.Right, Color.White);
        Dugmele(_kontrol, "↻  Kontrol et"); Dugmele(_disaAktar, "⤓  Dışa aktar");
        var disaMenu = new ContextMenuStrip();
        // Both export entries route to DisaAktar and differ only in the output format passed.
        disaMenu.Items.Add("PDF olarak kaydet (yatay)", null, (_, _) => DisaAktar(CiktiBicimi.Pdf));
        disaMenu.Items.Add("Excel olarak kaydet", null, (_, _) => DisaAktar(CiktiBicimi.Excel));
        _disaAktar.Click += (_, _) => disaMenu.Show(_disaAktar, new Point(0, _disaAktar.Height));
        sag.Controls.AddRange(new Control[] { _kontrol, _disaAktar });
        filtreBolge.Controls.AddRange(new Control[] { sag, sol });
        _ipucu.SetToolTip(_kontrol, "Seçili şirketler ve alttaki ay aralığı için hiçbir işlem yapmadan durumu kontrol eder; tablo güncellenir.");
        _ipucu.SetToolTip(_disaAktar, "Tabloyu PDF ya da Excel olarak kaydeder.");
        _gosterge.Dock = DockStyle.Bottom; _gosterge.Height = 34; _gosterge.BackColor = Color.White;
        // The indicator strip is owner-drawn and invalidated on resize so its drawing follows the
        // current width.
        _gosterge.Paint += (_, e) => GostergeCiz(e.Graphics);
        _gosterge.Resize += (_, _) => _gosterge.Invalidate();
        // The table is added first and the filter bar and indicator after it, so those two dock to
        // the card's edges before the table takes its space.
        tabloKart.Controls.Add(_tablo); tabloKart.Controls.Add(filtreBolge); tabloKart.Controls.Add(_gosterge);
        tabloSaydam.Controls.Add(tabloKart);

        _notBaslik.Text = "Notlar"; _notBaslik.Dock = DockStyle.Top; _notBaslik.Height = 24;
        _notBaslik.ForeColor = YaziAna; _notBaslik.Font = new Font("Segoe UI Semibold", 9f);
        _notBaslik.Padding = new Padding(0, 4, 0, 0); _notBaslik.BackColor = Color.White;
        _notListesi.Dock = DockStyle.Fill; _notListesi.View = View.Details; _notListesi.FullRowSelect = true;
        _notListesi.HeaderStyle = ColumnHeaderStyle.None; _notListesi.BorderStyle = BorderStyle.None;
        _notListesi.ShowItemToolTips = true; // başlığı sığmayan not, üzerine gelince açıklamayı gösterir
        _notListesi.Columns.Add("Not", 40); _notListesi.Columns.Add("Şirket", 230);
        _notListesi.Columns.Add("Aylar", 110); _notListesi.Columns.Add("Açıklama", 900);
        // The notes area is a fixed 100px band docked at the bottom above the action bar.
        var notSaydam = Saydam(DockStyle.Bottom, new Padding(16, 10, 16, 0), 100);
        var notKart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 8) };
        notKart.Controls.Add(_notListesi); notKart.Controls.Add(_notBaslik);
        notSaydam.Controls.Add(notKart);
        // Stretches the description column to the panel width minus 60, with 400 as the minimum. A
        // 900px panel gives 840; a 300px panel still gives 400, and the list scrolls.
        notSaydam.Resize += (_, _) => _notListesi.Columns[3].Width = Math.Max(400, notSaydam.ClientSize.Width - 60);
        // Stores the notes container on the list's Tag.
        _notListesi.Tag = notSaydam;

        // The log starts hidden.
        _logPanel.Dock = DockStyle.Bottom; _logPanel.Height = 180; _logPanel.Visible = false;
        _logPanel.Padding = new Padding(16, 10, 16, 0); _logPanel.BackColor = Color.Transparent;
        var logKart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(12, 8, 12, 8) };
        _log.BorderStyle = BorderStyle.None; _log.BackColor = Color.White;
        logKart.Controls.Add(_log); _logPanel.Controls.Add(logKart);

        var altSaydam = Saydam(DockStyle.Bottom, new Padding(16, 10, 16, 10), 66);
        var altKart = new Kart { Dock = DockStyle.Fill, Padding = new Padding(10, 7, 10, 4) };
        var altAkis = Akis(DockStyle.Left, Color.White);
        _seciliSayi.AutoSize = true; _seciliSayi.Margin = new Padding(4, 7, 8, 0);
        _seciliSayi.ForeColor = YaziAna; _seciliSayi.Font = new Font("Segoe UI Semibold", 9f);
        foreach (var secim in new[] { _ay, _ayBitis }) { secim.Width = 100; secim.Margin = new Padding(4, 3, 0, 0);
            secim.FlatStyle = FlatStyle.Flat; secim.BackColor = Color.White; }
        // Multi-select lets several of the four steps be active together.
        _adimSec.Coklu = true;
        _adimSec.Ayarla(new[] { "1 Garbebex", "2 İmza", "3 GİB", "4 Yaz" });
        var adimlar = new[] { _adim1, _adim2, _adim3, _adim4 };
        // Called once before the handlers are wired, so the selector first shows the checkboxes'
        // current state.
        AdimlariYansit();
        foreach (var k in adimlar) k.CheckedChanged += (_, _) => AdimlariYansit();
        // Re-syncs when step 1 is enabled or disabled, because the whole selector follows that
        // checkbox's Enabled state.
        _adim1.EnabledChanged += (_, _) => AdimlariYansit();
        _adimSec.Degisti += AdimlariOku;
        _ipucu.SetToolTip(_adimSec, "Çalışacak adımlar: tıklayıp açın/kapatın.");
        altAkis.Controls.AddRange(new Control[] { _seciliSayi, Ayirici(), Yazi("Aylar"), _ay, Yazi("–"), _ayBitis,
            Ayirici(), Yazi("Adımlar"), _adimSec });
        var sagKontroller = Akis(DockStyle.Right, Color.White);
        Dugmele(_gunluk, "Günlük"); Dugmele(_iptalBtn, "İptal");
        // Cancel starts hidden.
        Dugmele(_baslat, "▶  Başlat", true); _baslat.Width = 110; _iptalBtn.Visible = false;
        sagKontroller.Controls.AddRange(new Control[] { _gunluk, _iptalBtn, _baslat });
        altKart.Controls.AddRange(new Control[] { sagKontroller, altAkis });
        altSaydam.Controls.Add(altKart);

        var durumCubugu = new StatusStrip { BackColor = Color.FromArgb(205, 212, 219), SizingGrip = false, RenderMode = ToolStripRenderMode.ManagerRenderMode };
        durumCubugu.Items.AddRange(new ToolStripItem[] { _durumYazi, _ilerleme, _lisansDurumu, _imzaDurumu });
        _durumYazi.ForeColor = YaziAna;
        _imzaDurumu.ForeColor = YaziAna;
        _uyari.BackColor = Color.FromArgb(254, 243, 199);

        _gunluk.Click += (_, _) => GunluguAcKapa();
        // Docking follows reverse add order, so the controls added last take the outer edges. The
        // status strip sits lowest with the action bar, log and notes stacked above it, and the
        // header band is topmost above the warning, login row and summaries. The table, added
        // first, fills what remains.
        Controls.Add(tabloSaydam); Controls.Add(ozetSatiri); Controls.Add(_girisSatiri); Controls.Add(_uyari); Controls.Add(bant); Controls.Add(notSaydam); Controls.Add(_logPanel); Controls.Add(altSaydam); Controls.Add(durumCubugu);
        // Clearing MainMenuStrip means the emptied menu is no longer the form's main menu.
        MainMenuStrip = null; // ana menü artık üstte gözükmüyor, bağlam menüsünden açılıyor
        _ara.TextChanged += (_, _) => FiltreUygula();
        _suzgec.Degisti += FiltreUygula;
        // Changing the start month refreshes the table. Only the start month is wired here.
        _ay.SelectedIndexChanged += (_, _) => DonemleriYenile();
        // Initial fill runs after every control and handler is in place.
        NotlariGoster();
        OzetGuncelle();
        RozetleriGuncelle();

        // Mirrors the four step checkboxes into the selector as indices 0–3. Every checkbox change
        // funnels through here.
        void AdimlariYansit()
        {
            _adimSec.Secili.Clear();
            for (int a = 0; a < adimlar.Length; a++)
                if (adimlar[a].Checked) _adimSec.Secili.Add(a);
            // The selector's Enabled state follows step 1 only.
            _adimSec.Enabled = _adim1.Enabled;
            _adimSec.Invalidate();
        }

        // Pushes the selector's choice back into the checkboxes. Each Checked change fires
        // AdimlariYansit, which clears and rebuilds Secili.
        void AdimlariOku()
        {
            // The selection is copied first because AdimlariYansit clears Secili while this loop
            // is still running. Without the copy, later checkboxes would read a half-rebuilt set.
            var secili = _adimSec.Secili.ToList();
            for (int a = 0; a < adimlar.Length; a++) adimlar[a].Checked = secili.Contains(a);
        }
    }

    /// <summary>
    /// A 1px wide, 22px tall line that separates groups in a flow panel.
    /// </summary>
    static Control Ayirici() =>
        new Panel { Width = 1, Height = 22, BackColor = Tema.Cizgi, Margin = new Padding(10, 4, 4, 0) };

    /// <summary>
    /// Offers the last three years plus Yil, deduplicated and ascending. When Yil is one of those
    /// three, only three options appear.
    /// </summary>
    void YilSeciciniKur()
    {
        int simdi = DateTime.Now.Year;
        var yillar = new SortedSet<int> { simdi - 2, simdi - 1, simdi, Yil };
        _yilSec.Ayarla(yillar.Select(y => y.ToString()));
        // IndexOf is never -1 because Yil is always in the set, so exactly one option stays
        // selected.
        _yilSec.Secili.Clear(); _yilSec.Secili.Add(yillar.ToList().IndexOf(Yil));
        _yilSec.Invalidate();
    }

}
