/*
 * Keeps a table of company rows with twelve month cells each, and moves that table between the
 * grid, a per-year JSON file and check runs. KontrolEt collects the chosen companies and the month
 * range and checks each month in order inside Calistir. It can also query GİB. It then hands its
 * results to KontrolSonucunuIsle, which merges only the checked months, refreshes the grid and
 * saves. TakipYukle rebuilds the cells from the saved file, and TakipKaydet writes them back.
 * AyDurumu updates a single cell from any thread.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    /// <summary>
    /// Rebuilds the notes list from _notlar, colouring each row from Turler by note type (Yazi
    /// text, Arka background).
    /// </summary>
    private void NotlariGoster()
    {
        _notListesi.BeginUpdate();
        _notListesi.Items.Clear();
        foreach (var n in _notlar)
        {
            _notListesi.Items.Add(new ListViewItem(new string[] { n.No, n.Sirket, n.Aylar, n.Metin })
            {
                ForeColor = Turler[(int)n.Tur].Yazi,
                BackColor = Turler[(int)n.Tur].Arka,
                ToolTipText = n.Metin,
            });
        }
        _notListesi.EndUpdate();
        bool notVar = _notlar.Count > 0;
        // The panel around the list is kept in the list's Tag. It is hidden when there are no
        // notes and grows by one row height for each note, up to six rows: three notes with
        // 22-pixel rows give 58 + 66 = 124.
        if (_notListesi.Tag is Panel kutu)
        {
            // Row height is measured from the first item and falls back to 22 when the list is
            // empty.
            int satirBoyu = _notListesi.Items.Count > 0 ? _notListesi.GetItemRect(0).Height : 22;
            kutu.Visible = notVar;
            kutu.Height = 58 + Math.Min(_notlar.Count, 6) * satirBoyu;
        }
    }

    private void RozetleriGuncelle()
    {
        // Garbebex counts as connected only when a token exists; a null _garbebex counts as not connected.
        bool garbebexBagli = _garbebex?.Token != null;
        _rGarbebex.Text = garbebexBagli ? "Garbebex bağlı" : "Garbebex bağlı değil";
        _rGarbebex.Nokta = garbebexBagli ? Color.FromArgb(34, 197, 94) : Color.FromArgb(225, 29, 72);

        var oturum = _imzaOturumu;
        // An open, still valid signing session takes precedence; otherwise a selected certificate
        // alone shows as ready.
        bool oturumAcik = oturum != null && !oturum.Gecersiz;
        _rImza.Text = oturumAcik ? "e-İmza oturumu açık" : _sertifika.SelectedItem != null ? "e-İmza hazır" : "e-İmza seçilmedi";
        _rImza.Nokta = oturumAcik || _sertifika.SelectedItem != null ? Color.FromArgb(46, 139, 87) : YaziSoluk;

        _rGib.Text = _ayarlar.GibGonderimEtkin ? "GİB gönderimi açık" : "GİB gönderimi kapalı";
        _rGib.Nokta = _ayarlar.GibGonderimEtkin ? Color.FromArgb(46, 139, 87) : YaziSoluk;
    }

    private void DonemHesapla(TSatir t)
    {
        var (periyot, gizle) = BeratDonemi.Belirle(t.S, _ayarlar);
        // The period text is blanked when Belirle asks for it to be hidden, and the tooltip is
        // always cleared.
        t.Donem = gizle ? "" : BeratDonemi.Metin(periyot, false, Ay);
        t.DonemIpucu = "";
    }

    /// <summary>
    /// Prefers a row matching both Kimlik and DonemId, then falls back to the first row with the
    /// same Kimlik, so a company whose period id differs still finds its row.
    /// </summary>
    private TSatir? SatirBul(Sirket s) =>
        _satirlar.FirstOrDefault(x => x.S.Kimlik == s.Kimlik && x.S.DonemId == s.DonemId)
        ?? _satirlar.FirstOrDefault(x => x.S.Kimlik == s.Kimlik);

    private void AyDurumu(Sirket s, int ay, HTur tur, string ozet, string? not = null)
    {
        // Background work may call this, so it re-enters on the UI thread through BeginInvoke
        // without waiting for it.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => AyDurumu(s, ay, tur, ozet, not)));
            return;
        }
        var satir = SatirBul(s);
        // An unknown company or a month outside 1–12 is ignored silently.
        if (satir == null || ay < 1 || ay > 12) return;
        // The letter comes from Turler's Etiket and the tooltip reads e.g. "03/{Yil} — label" plus
        // the summary. A note is kept only for Hata, falling back to the summary when none is
        // given.
        satir.Aylar[ay - 1] = new Hucre(
            tur,
            Turler[(int)tur].Etiket,
            $"{ay:00}/{Yil} — {Turler[(int)tur].Ad}\n{ozet}",
            IsMetni(tur),
            tur == HTur.Hata ? not ?? ozet : null);
        TabloYenile();
    }

    private void KontrolSonucunuIsle(List<KSatir> sonuclar, int yil, List<int> aylar)
    {
        // Builds a fresh table from the results, then copies only the months that were checked, so
        // every other month keeps its current cell.
        foreach (var yeni in TakipOlustur(sonuclar, yil).Satirlar)
        {
            var satir = SatirBul(yeni.S);
            if (satir == null) continue;
            // The letter is taken again from Turler for the new cell's type.
            foreach (int ay in aylar)
                satir.Aylar[ay - 1] = yeni.Aylar[ay - 1] with { Harf = Turler[(int)yeni.Aylar[ay - 1].Tur].Item1 };
        }
        // The check time is set before saving so the file carries it.
        _sonKontrolZamani = DateTime.Now;
        TabloYenile();
        TakipKaydet();
    }

    private void TabloKaydet(string tur)
    {
        if (_satirlar.Count == 0)
        {
            Log.Uyari("Tabloda şirket yok; önce Garbebex'ya bağlanın.");
            return;
        }
        // Only rows visible in the grid are exported, and only the notes belonging to those
        // companies go with them.
        var gorunenler = _tablo.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => (TSatir)r.Tag!).ToList();
        var kimlikler = gorunenler.Select(x => x.S.Kimlik).ToHashSet();
        KontrolKaydet(null, new Takip(Yil, gorunenler, _notlar.Where(n => kimlikler.Contains(n.Kimlik)).ToList()), new List<int>(), tur, this);
    }

    private static string TakipDosyasi(int yil) =>
        Path.Combine(Ayarlar.UygulamaKlasoru, $"takip-{yil}.json");

    private void TakipKaydet()
    {
        try
        {
            // Only non-empty cells (Tur other than Yok) are stored, one entry per company and
            // month.
            var hucreler = _satirlar
                .SelectMany(s => Enumerable.Range(1, 12)
                    .Where(a => s.Aylar[a - 1].Tur != HTur.Yok)
                    .Select(a => new KayitHucre(s.S.Kimlik, s.S.DonemId, a, s.Aylar[a - 1].Tur, s.Aylar[a - 1].Ipucu, s.Aylar[a - 1].Is, s.Aylar[a - 1].Not)))
                .ToList();
            // Entries from the previous file for companies not in the current table are carried
            // over, so saving a partial list does not drop them. Entries for listed companies are
            // replaced by the current cells.
            var onceki = TakipOku(Yil);
            if (onceki != null)
            {
                var mevcut = _satirlar.Select(s => s.S.Kimlik).ToHashSet();
                hucreler.AddRange(onceki.Hucreler.Where(h => !mevcut.Contains(h.K)));
            }
            Directory.CreateDirectory(Ayarlar.UygulamaKlasoru);
            // The time falls back to now when no check has been run yet.
            File.WriteAllText(TakipDosyasi(Yil), JsonSerializer.Serialize(new TakipKaydi(_sonKontrolZamani ?? DateTime.Now, hucreler)));
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the form carries on.
            Log.Detay("Takip kaydedilemedi: " + ex.Message);
        }
    }

    private static TakipKaydi? TakipOku(int yil)
    {
        try
        {
            var dosya = TakipDosyasi(yil);
            // A missing file, a read error or bad JSON all return null, which callers treat as no
            // saved state.
            return File.Exists(dosya) ? JsonSerializer.Deserialize<TakipKaydi>(File.ReadAllText(dosya)) : null;
        }
        catch
        {
            return null;
        }
    }

    private void TakipYukle()
    {
        var kayit = TakipOku(Yil);
        _sonKontrolZamani = kayit?.Zaman;
        // Every cell is reset to the year's blank state first, so months absent from the file
        // never keep stale values.
        foreach (var satir in _satirlar)
            for (int i = 0; i < 12; i++)
                satir.Aylar[i] = BosHucreOf(satir.S, Yil, i + 1);
        if (kayit != null)
        {
            foreach (var h in kayit.Hucreler)
            {
                // Uses the same match as SatirBul: Kimlik with DonemId first, then Kimlik alone.
                var satir = _satirlar.FirstOrDefault(x => x.S.Kimlik == h.K && x.S.DonemId == h.D)
                    ?? _satirlar.FirstOrDefault(x => x.S.Kimlik == h.K);
                if (satir == null || h.Ay < 1 || h.Ay > 12) continue;
                // Saved cells for months outside the company's period are dropped.
                if (OnKontrol.AyDonemde(satir.S, Yil, h.Ay))
                    satir.Aylar[h.Ay - 1] = new Hucre(h.Tur, Turler[(int)h.Tur].Etiket, h.Ipucu, h.Is, h.Not);
            }
        }
        _notlar = NotlariUret(_satirlar);
    }

    private void ImzaAyarlari()
    {
        using var pencere = new Form
        {
            Text = "e-İmza / mali mühür",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            Font = Font,
            BackColor = Color.White,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14),
        };
        var govde = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, WrapContents = false }; // Mono wraps the buttons into a clipped column otherwise
        var kaynak = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        // _depo, _kart and _sertifika belong to the main form and are only borrowed by this
        // dialog.
        kaynak.Controls.AddRange(new Control[] { _depo, _kart });
        var yenile = new Button();
        Dugmele(yenile, "Sertifikaları yenile", false);
        yenile.Click += (_, _) => SertifikalariYukle();
        var tamam = new Button { DialogResult = DialogResult.OK };
        Dugmele(tamam, "Tamam", true);
        var dugmeler = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0) };
        dugmeler.Controls.AddRange(new Control[] { tamam, yenile });
        _sertifika.Width = 520;
        govde.Controls.AddRange(new Control[] { Yazi("Sertifika kaynağı", YaziAna), kaynak, Yazi("Sertifika", YaziAna), _sertifika, dugmeler });
        pencere.Controls.Add(govde);
        pencere.AcceptButton = tamam;
        pencere.ShowDialog(this);
        // Paylaşılan denetimler pencereyle birlikte atılmasın.
        kaynak.Controls.Clear();
        govde.Controls.Remove(_sertifika);
        // The badges are refreshed because the certificate choice may have changed in the dialog.
        RozetleriGuncelle();
    }

    internal Task BaglanDene() => Baglan();

    internal void OrnekGoster()
    {
        // Fills the table with sample data for 2026; marking indices 1 and 5 as selected needs at
        // least six sample rows.
        var takip = TakipOlustur(TakipOrnegi(), 2026);
        _satirlar.Clear();
        foreach (var s in takip.Satirlar)
        {
            DonemHesapla(s);
            _satirlar.Add(s);
        }
        _satirlar[1].Secili = _satirlar[5].Secili = true;
        _sonKontrolZamani = DateTime.Now;
        _notlar = NotlariUret(_satirlar);
        // Hides the connect row so the sample table shows alone.
        _girisSatiri.Visible = false;
        TabloDoldur();
    }

    private async Task KontrolEt()
    {
        if (_garbebex?.Token == null) { Log.Uyari("Önce Garbebex'ya bağlanın."); return; }

        var secili = SeciliSirketler();
        // With nothing selected, every listed company is checked, but only after the user
        // confirms.
        if (secili.Count == 0)
        {
            if (MessageBox.Show(this, "Şirket seçilmedi. Listedeki tüm şirketler kontrol edilsin mi?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            secili = _satirlar.Select(x => x.S).ToList();
        }
        int yil = Yil;
        // The month range is inclusive: Ay 3 and AyBitis 5 give 3, 4, 5.
        List<int> aylar = Enumerable.Range(Ay, AyBitis - Ay + 1).ToList();
        var sec = KontrolSecenekleri();
        if (!sec.HasValue) return;
        var (lucadaDene, gibDene, icerik) = sec.Value;
        GibIstemci? gib = null;
        // The GİB query needs a signer; if none can be obtained, the whole check is abandoned.
        if (gibDene)
        {
            var imzaci = ImzaciAl();
            if (imzaci == null) return;
            gib = new GibIstemci(imzaci);
        }

        var satirlar = new List<KSatir>();
        await Calistir("Kontrol", async (ilerleme, iptal) =>
        {
            var genel = OnKontrol.Klasor(_ayarlar.CiktiKlasoru);
            foreach (var s in secili)
            {
                // Once a month blocks, each later month for that company is recorded as Takildi
                // without being checked.
                bool onceTakilmis = false;
                foreach (int ay in aylar)
                {
                    iptal.ThrowIfCancellationRequested();
                    // Months outside the company's period get no row at all.
                    if (!OnKontrol.AyDonemde(s, yil, ay)) continue;
                    ilerleme.Report($"{s.KisaAd} {ay:00}/{yil} kontrol ediliyor...");
                    var k = new KSatir(s, ay);
                    satirlar.Add(k);
                    if (onceTakilmis) { k.Asamalar.Add(new KAsama("Sıra", "Önceki ay takıldığı için bu ay işlenemez", KSonuc.Takildi)); continue; }
                    try { await KontrolSatiri(_garbebex, _ayarlar, k, yil, genel, lucadaDene, ilerleme, iptal, icerik); }
                    catch (EDefterHatasi ex) { k.Asamalar.Add(new KAsama("Kontrol", "Garbebex'dan bilgi alınamadı: " + ex.Message, KSonuc.Takildi)); }
                    // The previous month's row (ay - 1) adjusts the order and decides whether
                    // later months are blocked. For the first month of the range it is null.
                    SiraDuzelt(satirlar.LastOrDefault(x => x.S.Kimlik == s.Kimlik && x.Ay == ay - 1), k);
                    onceTakilmis = SiradakiniEngeller(k, satirlar.LastOrDefault(x => x.S.Kimlik == s.Kimlik && x.Ay == ay - 1));
                }
                if (gib == null) continue;
                // GİB is queried only after all of the company's months have been checked,
                // covering every row for that company.
                foreach (var k in satirlar.Where(x => x.S.Kimlik == s.Kimlik).ToList())
                {
                    iptal.ThrowIfCancellationRequested();
                    ilerleme.Report($"{s.KisaAd} {k.Ay:00}/{yil}: GİB'de sorgulanıyor...");
                    // Part suffixes are fetched from Garbebex only when the check did not already
                    // collect them; a failure here leaves them empty.
                    if (k.ParcaEkleri.Count == 0)
                    {
                        try { k.ParcaEkleri.AddRange((await _garbebex.AyinParcalari(s.DonemId, yil, k.Ay)).Select(p => p.ParcaEki).Distinct()); }
                        catch (EDefterHatasi) { }
                    }
                    await GibKontrol(gib, _ayarlar, k, yil, iptal);
                }
            }
            int tamam = satirlar.Count(x => x.Gecti);
            Log.Bilgi($"Kontrol bitti: {tamam}/{satirlar.Count} şirket-ay geçti, {satirlar.Count - tamam} takıldı.");
        });
        // When no month produced a row, the table and the saved file stay unchanged.
        if (satirlar.Count == 0) return;
        _sonKontrol = satirlar;
        KontrolSonucunuIsle(satirlar, yil, aylar);
        TakipGoster(satirlar, yil, aylar);
    }
}
