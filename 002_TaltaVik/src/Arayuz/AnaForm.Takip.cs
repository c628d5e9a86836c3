/*
 * Turns per-month ledger status rows into a yearly tracking grid and shows the related dialogs.
 * Sinifla reads a month's stages and picks a cell type, an action text and, for errors only, a
 * note. HucreYap wraps that result in a cell with a tooltip, and TakipOlustur places the cells
 * into one 12-month row per company and period. NotlariUret then numbers the error notes across
 * all rows, rewrites the affected cells and sets each row's next step. HucreCiz and GostergeCiz
 * draw cells and the legend from the shared Turler table, which is indexed by the HTur value, so
 * its order must match the enum.
 */
using System.Drawing.Drawing2D;
using System.Text;
using System.Text.RegularExpressions;
using TaltaVik.Defter;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    private void PaketSonuclariniGoster(string kimlik, List<(string Paket, PaketSonuc Sonuc, string Durum)> sonuclar)
    {
        // The using disposes the window once ShowDialog returns, after the user has closed it.
        using var pencere = new Form
        {
            Text = "GİB paket durumu — " + kimlik,
            StartPosition = FormStartPosition.CenterParent,
            ShowInTaskbar = false,
            Font = this.Font,
            BackColor = Color.White,
            ClientSize = new Size(820, 480),
            MinimizeBox = false,
        };
        var liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, BorderStyle = BorderStyle.None };
        liste.Columns.Add("Paket", 260);
        liste.Columns.Add("GİB durumu", 540);
        foreach (var (paket, sonuc, durum) in sonuclar)
        {
            // Any result not listed here, such as Yok, falls back to a white background with grey
            // text.
            var satir = new ListViewItem(new[] { paket, durum });
            (Color arka, Color yazi) = sonuc switch
            {
                PaketSonuc.Onayli => (Color.FromArgb(232, 245, 233), Color.FromArgb(27, 94, 32)),
                PaketSonuc.Isleniyor => (Color.FromArgb(227, 242, 253), Color.FromArgb(13, 71, 161)),
                PaketSonuc.Red => (Color.FromArgb(253, 236, 234), Color.FromArgb(183, 28, 28)),
                PaketSonuc.BaskaImza or PaketSonuc.Bilinmiyor => (Color.FromArgb(255, 248, 225), Color.FromArgb(130, 80, 0)),
                _ => (Color.White, Color.DimGray),
            };
            satir.BackColor = arka;
            satir.ForeColor = yazi;
            liste.Items.Add(satir);
        }

        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var kapat = new Button { Text = "Kapat", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        var kopyala = new Button { Text = "Panoya kopyala", Width = 130, Height = 28 };
        var ozet = new Label { AutoSize = true, Margin = new Padding(0, 7, 16, 0), ForeColor = Tema.Soluk };
        // Isleniyor is counted in no group of this summary, while BaskaImza and Bilinmiyor are
        // counted together as unknown.
        ozet.Text = $"{sonuclar.Count(x => x.Sonuc == PaketSonuc.Onayli)} onaylı · "
            + $"{sonuclar.Count(x => x.Sonuc == PaketSonuc.Red)} reddedilmiş · "
            + $"{sonuclar.Count(x => x.Sonuc == PaketSonuc.Yok)} yok · "
            + $"{sonuclar.Count(x => x.Sonuc is PaketSonuc.BaskaImza or PaketSonuc.Bilinmiyor)} bilinmiyor";
        // Builds one header line stamped with the current time, then one tab-separated package and
        // status line per result, with CRLF endings so the text pastes as rows.
        kopyala.Click += (_, _) =>
        {
            var metin = new StringBuilder($"GİB paket durumu — {kimlik} — {DateTime.Now:dd.MM.yyyy HH:mm}\r\n");
            foreach (var (paket, _, durum) in sonuclar)
                metin.Append(paket).Append('\t').Append(durum).Append("\r\n");
            Clipboard.SetText(metin.ToString());
        };
        // The panel flows right to left, so the first control added (kapat) sits at the right edge
        // and the summary ends up leftmost.
        alt.Controls.AddRange(new Control[] { kapat, kopyala, ozet });
        pencere.Controls.Add(liste);
        pencere.Controls.Add(alt);
        pencere.CancelButton = kapat;
        pencere.ShowDialog(this);
    }

    /// <summary>
    /// These texts match the action strings Sinifla returns, except that Sinifla can also give "GİB
    /// onayı bekleniyor" for HTur.Gib.
    /// </summary>
    internal static string IsMetni(HTur t) => t switch
    {
        HTur.LucayaYaz => "Garbebex'ya yaz",
        HTur.Gib => "GİB'e gönder",
        HTur.Imzala => "imzala (2. adım)",
        HTur.Olustur => "Garbebex'da oluştur",
        HTur.Hata => "düzelt",
        HTur.Yetki => "GİB portalından kontrol et",
        HTur.Bekliyor => "önceki ay bekleniyor",
        _ => "",
    };

    /// <summary>
    /// The checks run in priority order: a "Sıra" stage wins over everything, then any stuck stage
    /// makes the month an error, and only after that is the next step read.
    /// </summary>
    internal static (HTur, string, string? Metin) Sinifla(KSatir k)
    {
        if (k.Asamalar.Any(a => a.Ad == "Sıra"))
            return (HTur.Bekliyor, "önceki ay bekleniyor", null);

        List<KAsama> takilanlar = k.Asamalar.Where(a => a.Sonuc == KSonuc.Takildi).ToList();
        if (takilanlar.Count > 0)
        {
            // When the portal stage reports a rejection or deletion and another stage is also
            // stuck, the note names the portal problem first and appends the first other stuck
            // stage after " — ayrıca ".
            KAsama? gibRed = takilanlar.FirstOrDefault(a => a.Ad == "GİB Portal" && (a.Durum.Contains("reddetti") || a.Durum.Contains("silinmiş")));
            if (gibRed != null && takilanlar.Count > 1)
                return (HTur.Hata, "düzelt", Yaz(gibRed) + " — ayrıca " + Yaz(takilanlar.First(a => a != gibRed)));
            return (HTur.Hata, "düzelt", Yaz(takilanlar[0]));
        }

        // A missing portal stage gives an empty string, so all three portal flags are false.
        string portal = k.Asamalar.FirstOrDefault(a => a.Ad == "GİB Portal")?.Durum ?? "";
        bool baskaImza = portal.StartsWith('◇');
        bool onayli = portal.StartsWith('✔');
        bool onayBekliyor = portal.StartsWith('⏳') || k.Asamalar.Any(a => a.Ad == "3. GİB" && a.Durum.StartsWith('⏳'));

        string siradaki = k.Siradaki;
        // Step 4 is checked before onayli, so a month already approved at the portal but still
        // waiting for step 4 stays LucayaYaz.
        if (siradaki.StartsWith("4."))
            return (HTur.LucayaYaz, "Garbebex'ya yaz", null);
        if (siradaki.Length == 0 || onayli)
            return (HTur.Tamam, "", null);
        if (siradaki.StartsWith("3."))
        {
            // Within step 3, a pending approval takes precedence over another signature.
            if (onayBekliyor || siradaki.Contains("onay"))
                return (HTur.Gib, "GİB onayı bekleniyor", null);
            if (baskaImza)
                return (HTur.Yetki, "GİB portalından kontrol et", null);
            return (HTur.Gib, "GİB'e gönder", null);
        }
        // Outside step 3, another signature overrides steps 1 and 2.
        if (baskaImza)
            return (HTur.Yetki, "GİB portalından kontrol et", null);
        if (siradaki.StartsWith("2."))
            return (HTur.Imzala, "imzala (2. adım)", null);
        return (HTur.Olustur, "Garbebex'da oluştur", null);

        // Strips the leading status symbols and spaces from the stage text. It prefixes the short
        // stage name from AsamaKisa unless the text already starts with it. For example, "✖
        // reddetti" with a short name "GİB" becomes "GİB: reddetti".
        static string Yaz(KAsama a)
        {
            string metin = Regex.Replace(a.Durum, "^[✖⛔?○✔⏳◇\\s]+", "");
            return (AsamaKisa.TryGetValue(a.Ad, out string? kisa) && !metin.StartsWith(kisa) ? kisa + ": " : "") + metin;
        }
    }

    /// <summary>
    /// Collapses runs of consecutive months into ranges, so [1,2,3,5,7,8] gives "01–03, 05, 07–08".
    /// Only neighbours are compared, so the input must be ascending to merge fully. An empty list
    /// gives "".
    /// </summary>
    internal static string AyAraligi(List<int> aylar)
    {
        var parcalar = new List<string>();
        int bas = 0;
        while (bas < aylar.Count)
        {
            int son = bas;
            while (son + 1 < aylar.Count && aylar[son + 1] == aylar[son] + 1)
                son++;
            parcalar.Add(son == bas ? $"{aylar[bas]:00}" : $"{aylar[bas]:00}–{aylar[son]:00}");
            bas = son + 1;
        }
        return string.Join(", ", parcalar);
    }

    internal static Takip TakipOlustur(List<KSatir> l, int yil)
    {
        var satirlar = new List<TSatir>();
        // The key joins the company identity with the period id, so one company with two periods
        // gets two rows. Each row takes its company data from the first entry of its group.
        foreach (IGrouping<string, KSatir> grup in l.GroupBy(x => x.S.Kimlik + "|" + x.S.DonemId.ToString()))
        {
            var satir = new TSatir(grup.First().S);
            // All 12 months are filled in first, so months without data show as empty or
            // out-of-period cells. Ay must be 1–12 or the index overflows.
            for (int i = 0; i < 12; i++)
                satir.Aylar[i] = BosHucreOf(satir.S, yil, i + 1);
            // With two entries for the same month, the later one in list order overwrites the
            // earlier one, because OrderBy keeps that order.
            foreach (KSatir k in grup.OrderBy(x => x.Ay))
                satir.Aylar[k.Ay - 1] = HucreYap(k, yil);
            satirlar.Add(satir);
        }
        // Notes are built only after every row exists, because NotlariUret numbers across rows and
        // rewrites their cells.
        return new Takip(yil, satirlar, NotlariUret(satirlar));
    }

    internal static Hucre BosHucreOf(Sirket s, int yil, int ay)
        => OnKontrol.AyDonemde(s, yil, ay) ? BosHucre : DonemDisiHucre;

    internal static Hucre HucreYap(KSatir k, int yil)
    {
        var (tur, isMetni, not) = Sinifla(k);
        // The tooltip's first line is month/year and the type name. Then come stages, warnings and
        // infos, one per line, with their internal newlines flattened to spaces.
        string ipucu = $"{k.Ay:00}/{yil} — {Turler[(int)tur].Ad}\n"
            + string.Join("\n", k.Asamalar.Select(a => a.Ad + ": " + a.Durum)
                .Concat(k.Uyarilar.Select(u => "uyarı: " + u.Replace('\n', ' ')))
                .Concat(k.Bilgiler.Select(u => "bilgi: " + u.Replace('\n', ' '))));
        return new Hucre(tur, Turler[(int)tur].Etiket, ipucu, isMetni, not);
    }

    internal static List<TNot> NotlariUret(List<TSatir> satirlar)
    {
        var notlar = new List<TNot>();
        // The counter is shared by all rows, so note numbers are unique across the whole table.
        int sayac = 0;
        foreach (TSatir t in satirlar)
        {
            List<int> hatalar = Enumerable.Range(0, 12).Where(i => t.Aylar[i].Tur == HTur.Hata).ToList();
            // Error months of one row are grouped by identical note text, and each distinct text
            // gets one number. With months 3 and 4 sharing a text and month 7 having another, the
            // notes are "1: 03–04" and "2: 07", and those cells show 1 or 2.
            foreach (IGrouping<string, int> grup in hatalar.Where(i => t.Aylar[i].Not != null).GroupBy(i => t.Aylar[i].Not!))
            {
                string no = (++sayac).ToString();
                notlar.Add(new TNot(no, t.S.KisaAd, AyAraligi(grup.Select(i => i + 1).ToList()), grup.Key, HTur.Hata, t.S.Kimlik));
                foreach (int i in grup)
                    t.Aylar[i] = t.Aylar[i] with { Harf = no, Is = "düzelt (not " + no + ")" };
            }
            // Error months without a note text get "!" as their letter and keep their action text.
            foreach (int i in hatalar.Where(i => t.Aylar[i].Not == null))
                t.Aylar[i] = t.Aylar[i] with { Harf = "!" };

            // All other-signature months of a row share one unnumbered "Y" note.
            List<int> yetkiAylari = Enumerable.Range(1, 12).Where(ay => t.Aylar[ay - 1].Tur == HTur.Yetki).ToList();
            if (yetkiAylari.Count > 0)
                notlar.Add(new TNot("Y", t.S.KisaAd, AyAraligi(yetkiAylari),
                    "GİB: paketler başka bir imzayla gönderilmiş; bu kartla GİB'e sorulamıyor. GİB portalından kontrol edin.",
                    HTur.Yetki, t.S.Kimlik));

            // The next step is the first error month if there is one. Otherwise it is the first
            // month that is neither done, waiting nor Yok. If no such month exists, the row reads
            // "Tamam" when at least one month is done, else empty.
            int siradaki = Array.FindIndex(t.Aylar, h => h.Tur == HTur.Hata);
            if (siradaki < 0)
                siradaki = Array.FindIndex(t.Aylar, h => h.Tur is not (HTur.Tamam or HTur.Bekliyor or HTur.Yok));
            t.Siradaki = siradaki >= 0
                ? $"{siradaki + 1:00}: {t.Aylar[siradaki].Is}"
                : t.Aylar.Any(h => h.Tur == HTur.Tamam) ? "Tamam" : "";
        }
        return notlar;
    }

    internal static string TakipBaslik(Takip t)
        => $"e-Defter 12 aylık takip — {t.Yil} — {DateTime.Now:dd.MM.yyyy HH:mm}";

    /// <summary>
    /// Colours come from the Turler entries of Tamam, LucayaYaz, Hata and Yetki. The queued group uses
    /// the LucayaYaz colour for all four of its types.
    /// </summary>
    internal static (string Etiket, int Sayi, Color)[] TakipSayilar(Takip t) => new[]
    {
        ("Tamamlanan", t.Say(HTur.Tamam), Turler[(int)HTur.Tamam].Yazi),
        ("Sırada (D, İ, G, L)", t.Say(HTur.Olustur, HTur.Imzala, HTur.Gib, HTur.LucayaYaz), Turler[(int)HTur.LucayaYaz].Yazi),
        ("Hatalı", t.Say(HTur.Hata), Turler[(int)HTur.Hata].Yazi),
        ("Başka imza", t.Say(HTur.Yetki), Turler[(int)HTur.Yetki].Yazi),
        ("Önceki ayı bekleyen", t.Say(HTur.Bekliyor), Color.DimGray),
    };

    internal static void HucreCiz(Graphics g, RectangleF r, HTur tur, string harf, Font font, float bosluk = 3f)
    {
        var (_, arka, yazi, _) = Turler[(int)tur];
        // bosluk insets the box on every side; the legend passes 1 instead of 3.
        RectangleF kutu = RectangleF.Inflate(r, -bosluk, -bosluk);
        // Yok cells get no background shape, only their letter.
        if (tur != HTur.Yok)
        {
            // cap is the corner arc diameter: 8 at most, or half the box height for short boxes.
            float cap = Math.Min(8f, kutu.Height / 2f);
            using var yol = new GraphicsPath();
            yol.AddArc(kutu.X, kutu.Y, cap, cap, 180f, 90f);
            yol.AddArc(kutu.Right - cap, kutu.Y, cap, cap, 270f, 90f);
            yol.AddArc(kutu.Right - cap, kutu.Bottom - cap, cap, cap, 0f, 90f);
            yol.AddArc(kutu.X, kutu.Bottom - cap, cap, cap, 90f, 90f);
            yol.CloseFigure();
            // The old smoothing mode is restored so that the text and later drawing are not
            // anti-aliased.
            SmoothingMode eski = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var firca = new SolidBrush(arka))
                g.FillPath(firca, yol);
            g.SmoothingMode = eski;
        }
        using var yaziFircasi = new SolidBrush(yazi);
        using var bicim = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(harf, font, yaziFircasi, kutu, bicim);
    }

    internal static float GostergeCiz(Graphics g, RectangleF alan, Font font, Font kalin)
    {
        float x = alan.X;
        float y = alan.Y;
        // Swatches are at least 18 high, or the font height plus 6 if that is larger.
        float boy = Math.Max(18f, font.GetHeight(g) + 6f);
        float satirAdimi = boy + 4f;
        for (int i = 0; i < Turler.Length; i++)
        {
            var (kod, _, _, ad) = Turler[i];
            float genislik = boy + 6f + g.MeasureString(ad, font).Width + 16f;
            // Wraps to a new line when the entry would overflow. The x > alan.X test means an
            // entry wider than the whole area is still placed alone on its line instead of
            // looping.
            if (x + genislik > alan.Right && x > alan.X)
            {
                x = alan.X;
                y += satirAdimi;
            }
            HucreCiz(g, new RectangleF(x, y, boy + 4f, boy), (HTur)i, kod, kalin, 1f);
            using (var firca = new SolidBrush(Color.FromArgb(90, 90, 85)))
                g.DrawString(ad, font, firca, x + boy + 8f, y + (boy - font.GetHeight(g)) / 2f);
            x += genislik;
        }
        // Returns the total height used, including the last line's spacing, so callers can place
        // content below the legend.
        return y + satirAdimi - alan.Y;
    }

    private void TakipGoster(List<KSatir> l, int yil, List<int> aylar)
    {
        Takip t = TakipOlustur(l, yil);
        using Form pencere = TakipFormu(t, Font, (sahip, tur) => KontrolKaydet(l, t, aylar, tur, sahip));
        pencere.ShowDialog(this);
    }
}
