/*
 * Main window of the ledger tool. The constructor builds the menu, passes it to GorunumKur, sets
 * the period pickers to the previous month and restores the saved login and signing-source choices
 * from _ayarlar. It then wires events, so every long-running action goes through Calistir.
 * Calistir owns the _iptal cancellation source and switches controls between busy and idle through
 * DugmeleriGuncelle. Log messages from any thread arrive through the static Log.Yazildi event and
 * are moved onto the UI thread. The open signing session _imzaOturumu is closed when another
 * certificate is chosen or the form closes.
 */
using System.Globalization;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Lisans;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    public AnaForm()
    {
        Text = "e-Defter Kolay";
        Font = new Font("Segoe UI", 9.5f);
        Size = new Size(1280, 860);
        MinimumSize = new Size(1040, 640);
        StartPosition = FormStartPosition.CenterScreen;
        // Failure to get the icon is ignored, so the window still opens with the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // --- Menü ---
        var menu = new MenuStrip();
        var mDosya = new ToolStripMenuItem("Dosya");
        mDosya.DropDownItems.Add("Çıktı klasörünü aç", null, (_, _) => KlasorAc(_ayarlar.CiktiKlasoru));
        mDosya.DropDownItems.Add("İmzalı dosyayı doğrula...", null, (_, _) => DosyaDogrula());
        mDosya.DropDownItems.Add(new ToolStripSeparator());
        mDosya.DropDownItems.Add("Çıkış", null, (_, _) => Close());
        var mAraclar = new ToolStripMenuItem("Araçlar");
        mAraclar.DropDownItems.Add("Ayarlar...", null, (_, _) => AyarlarAc());
        mAraclar.DropDownItems.Add("Lisans...", null, (_, _) => LisansAc());
        mAraclar.DropDownItems.Add("Yalnızca GİB durumunu sorgula / berat indir", null,
            async (_, _) => await DurumSorgula(false));
        mAraclar.DropDownItems.Add("İmza oturumunu kapat (PIN'i unut)", null,
            (_, _) => ImzaOturumunuKapat(sessiz: false));
        mAraclar.DropDownItems.Add("Berat dönemlerini GİB portalından al...", null, (_, _) => PortaldanDonemAl());
        mAraclar.DropDownItems.Add("Garbebex'daki sahipsiz e-defterleri bul / sil...", null,
            async (_, _) => await SahipsizDefterleriTemizle());
        mAraclar.DropDownItems.Add("GİB'de paket sorgula (VKN, ay aralığı, parça no)...", null,
            async (_, _) => await GibPaketSorgula());
        mAraclar.DropDownItems.Add("Servis kontrolü (Garbebex/GİB değişti mi?)", null,
            async (_, _) => await ServisKontrolu(elle: true));
        mAraclar.DropDownItems.Add("Log klasörünü aç", null,
            (_, _) => KlasorAc(Path.Combine(Ayarlar.UygulamaKlasoru, "log")));
        mAraclar.DropDownItems.Add("GİB e-Defter portalı", null, (_, _) => Ac(Profil.Aktif.Gib.PortalUrl));
        menu.Items.AddRange(new ToolStripItem[] { mDosya, mAraclar });

        GorunumKur(menu);

        // --- İlk yükleme ---
        var onceki = DateTime.Today.AddMonths(-1);
        _yil.Value = onceki.Year;
        // For the Gregorian calendar MonthNames has 13 entries, the last one empty, so Take(12)
        // keeps only the real months.
        _ay.Items.AddRange(CultureInfo.GetCultureInfo("tr-TR").DateTimeFormat.MonthNames.Take(12).ToArray());
        _ay.SelectedIndex = onceki.Month - 1;
        _ayBitis.Items.AddRange(_ay.Items.Cast<object>().ToArray());
        _ayBitis.SelectedIndex = _ay.SelectedIndex;
        // These two handlers keep start month ≤ end month, whichever picker moves. Each handler's
        // assignment fires the other handler, but its condition is then false, so there is no
        // loop.
        _ay.SelectedIndexChanged += (_, _) =>
        {
            if (_ayBitis.SelectedIndex < _ay.SelectedIndex)
                _ayBitis.SelectedIndex = _ay.SelectedIndex;
        };
        _ayBitis.SelectedIndexChanged += (_, _) =>
        {
            if (_ayBitis.SelectedIndex < _ay.SelectedIndex)
                _ay.SelectedIndex = _ayBitis.SelectedIndex;
        };

        OzetGuncelle();
        SeciliSayiGuncelle();

        // A customer number of zero or less shows an empty box rather than "0".
        _musteriNo.Text = _ayarlar.MusteriNo > 0 ? _ayarlar.MusteriNo.ToString() : "";
        _kullanici.Text = _ayarlar.KullaniciAdi;
        _hatirla.Checked = _ayarlar.ParolayiHatirla;
        // The stored password is filled in only when "remember" is on.
        if (_ayarlar.ParolayiHatirla) _parola.Text = _ayarlar.Parola;
        _depo.Checked = _ayarlar.ImzaKaynagi == ImzaKaynagi.WindowsSertifikaDeposu;
        // Any signing source other than the Windows certificate store counts as the card option.
        _kart.Checked = !_depo.Checked;

        _baglan.Click += async (_, _) => await Baglan();
        _parola.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await Baglan(); } };
        _baslat.Click += async (_, _) => await Baslat();
        _kontrol.Click += async (_, _) => await KontrolEt();
        // _iptal is null outside Calistir, so clicking cancel while idle does nothing.
        _iptalBtn.Click += (_, _) => _iptal?.Cancel();
        _depo.CheckedChanged += (_, _) => { if (_depo.Checked) SertifikalariYukle(); };
        _kart.CheckedChanged += (_, _) => { if (_kart.Checked) SertifikalariYukle(); };
        _yil.ValueChanged += async (_, _) =>
        {
            // A new year triggers a reconnect only when a token exists and no job is running
            // (_iptal null). Otherwise only the local tracking data is reloaded and the table
            // refilled.
            if (_garbebex?.Token != null && _iptal == null) await Baglan();
            else { TakipYukle(); TabloDoldur(); }
        };
        _sertifika.SelectedIndexChanged += (_, _) =>
        {
            RozetleriGuncelle();
            // Başka sertifikaya geçilirse açık (belki kısmen imzalanmış) oturum artık geçerli değil.
            if (_imzaOturumu != null && (_sertifika.SelectedItem as SertifikaSecenegi)?.Sertifika.Thumbprint
                != _imzaOturumu.Sertifika.Thumbprint)
                ImzaOturumunuKapat(sessiz: false);
        };

        // These are static events. FormClosed unsubscribes them so the closed form is no longer
        // called or kept alive.
        Log.Yazildi += LogYaz;
        _lisansDurumu.Click += (_, _) => LisansAc();
        LisansYoneticisi.Degisti += LisansDurumuGuncelle;
        LisansDurumuGuncelle();

        // Runs once the window is visible. It picks the first empty login field for focus, then
        // loads certificates, starts the background marker cleanup, and awaits the service check
        // and the license refresh one after another.
        Shown += async (_, _) =>
        {
            // Müşteri No boşsa oraya odaklan; doluysa Kullanıcı Adı/Şifre'ye.
            ActiveControl = _musteriNo.Text.Length == 0 ? _musteriNo
                : _kullanici.Text.Length == 0 ? _kullanici : _parola;
            SertifikalariYukle();
            EskiIsaretleriTemizle();
            await ServisKontrolu(elle: false);
            await LisansYoneticisi.AcilistaYenile();
        };

        FormClosed += (_, _) =>
        {
            Log.Yazildi -= LogYaz;
            LisansYoneticisi.Degisti -= LisansDurumuGuncelle;
            // Closed silently on exit, so no prompt or message appears while the form is going
            // away.
            ImzaOturumunuKapat(sessiz: true);
        };
        DugmeleriGuncelle();
    }

    /// <summary>Önceki sürümden kalma gönderim işaret dosyalarını (*.zip.gib*) arka planda
    /// uygulama klasörüne taşır.</summary>
    private void EskiIsaretleriTemizle()
    {
        // The root folder is read on the UI thread before the fire-and-forget task starts. Errors
        // inside the task are logged only at detail level, which LogYaz keeps out of the window.
        var kok = _ayarlar.CiktiKlasoru;
        _ = Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(kok)) return;
                // Distinct makes each folder holding at least one matching file appear once.
                // GetDirectoryName can return null, which OfType<string> filters out below.
                var klasorler = Directory.EnumerateFiles(kok, "*.zip.gib*", SearchOption.AllDirectories)
                    .Select(Path.GetDirectoryName).Distinct().ToList();
                foreach (var k in klasorler.OfType<string>())
                    GibKayit.EskiIsaretleriTasi(k);
                if (klasorler.Count > 0)
                    Log.Bilgi($"{klasorler.Count} klasördeki eski gönderim işaret dosyaları kaldırıldı (bilgi uygulama klasörüne taşındı).");
            }
            catch (Exception ex) { Log.Detay("Eski işaret temizliği: " + ex.Message); }
        });
    }

    #region Yardımcılar
    /// <summary>
    /// Small factories for the group boxes, flow panels and labels used when building the layout.
    /// </summary>
    private static GroupBox Grup(string baslik) => new()
    {
        Text = baslik,
        Padding = new Padding(8, 4, 8, 4)
    };

    private static FlowLayoutPanel Akis() => new()
    {
        Dock = DockStyle.Fill,
        WrapContents = true,
        AutoSize = false
    };

    private static Label Etiket(string t) => new()
    {
        Text = t,
        AutoSize = true,
        Padding = new Padding(4, 7, 0, 0),
        Margin = new Padding(2, 3, 0, 3)
    };
    #endregion

    #region Günlük / geri bildirim
    /// <summary>
    /// Can be called from any thread. It re-posts itself through BeginInvoke and stops if the form
    /// is already disposed. Detail-level messages never reach the window.
    /// </summary>
    private void LogYaz(string mesaj, LogSeviye seviye)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => LogYaz(mesaj, seviye))); return; }
        if (seviye == LogSeviye.Detay) return;
        // Moving the caret to the end first makes SelectionColor apply to the text appended next.
        _log.SelectionStart = _log.TextLength;
        _log.SelectionColor = seviye switch
        {
            LogSeviye.Hata => Color.Firebrick,
            LogSeviye.Uyari => Color.DarkOrange,
            LogSeviye.Basari => Color.ForestGreen,
            _ => Color.Black
        };
        _log.AppendText($"{DateTime.Now:HH:mm:ss}  {mesaj}\n");
        _log.ScrollToCaret();
    }
    #endregion

    private int Yil => (int)_yil.Value;
    /// <summary>
    /// The combo index is 0-based, so January (index 0) becomes month 1.
    /// </summary>
    private int Ay => _ay.SelectedIndex + 1;
    private List<Sirket> SeciliSirketler() => _satirlar.Where(x => x.Secili).Select(x => x.S).ToList();

    /// <summary>Bir şirket için tablodaki sıradaki adım metnini canlı günceller.</summary>
    private void SirketDurumu(Sirket s, string metin)
    {
        // Only the first line of the text is kept, cut to 90 characters. Rows not in the table are
        // ignored, and the grid is repainted so the new text shows.
        if (InvokeRequired) { BeginInvoke(new Action(() => SirketDurumu(s, metin))); return; }
        var satir = SatirBul(s);
        if (satir == null) return;
        satir.Siradaki = MetinUzanti.Truncate(metin.Split('\n')[0], 90);
        _tablo.Invalidate();
    }

    #region Portaldan dönem alma

    internal void PortaldanDonemAl()
    {
        // Uses all rows regardless of selection. An empty list means no company list has been
        // loaded yet.
        var hedef = _satirlar.Select(x => x.S).ToList();
        if (hedef.Count == 0)
        {
            Log.Uyari("Önce Garbebex'ya bağlanın: portaldaki bilgiler şirket listesiyle eşleştirilir.");
            return;
        }
        var bulunan = new Dictionary<string, BeratPeriyodu>();
        using (var f = new PortalForm(Profil.Aktif.Gib.PortalUrl, Font))
        {
            // Each page the user reads is merged into bulunan; a company found again on a later
            // page takes the newer value.
            f.SayfaOkundu += metin =>
            {
                var sonuc = BeratDonemi.PortalMetnindenOku(metin, hedef);
                foreach (var (k, v) in sonuc) bulunan[k] = v;
                MessageBox.Show(f, sonuc.Count > 0
                        ? $"Bu sayfada {sonuc.Count} mükellefin berat dönemi bulundu (toplam {bulunan.Count}/{hedef.Count})."
                        : "Bu sayfada listedeki şirketlerle eşleşen dönem bilgisi bulunamadı.\n" +
                          "Mükelleflerin VKN/TCKN ve berat dönemlerinin göründüğü sayfayı açıp tekrar deneyin.",
                    f.Text);
            };
            f.ShowDialog(this);
        }
        if (bulunan.Count == 0) { Log.Uyari("Portaldan berat dönemi alınamadı."); return; }

        var degisen = 0;
        foreach (var satir in _satirlar)
        {
            var s = satir.S;
            // Only matched companies change. degisen counts those whose previous period was a
            // guess or differed: with 10 rows, 7 found and 3 of them previously guessed, degisen
            // is at least 3 and the message reports 3 not found.
            if (!bulunan.TryGetValue(s.Kimlik, out var p)) continue;
            var (eski, tahmin) = BeratDonemi.Belirle(s, _ayarlar);
            if (tahmin || eski != p) degisen++;
            // The portal value replaces any manual or earlier saved period.
            _ayarlar.BeratDonemleri[s.Kimlik] = p.ToString(); // elle/eski ayarı override et
            DonemHesapla(satir);
        }
        _tablo.Invalidate();
        // Settings are written once, after all rows are updated.
        _ayarlar.Kaydet();
        Log.Basari($"GİB portalından {bulunan.Count} mükellefin berat dönemi alındı ve kaydedildi ({degisen} tanesi değişti). " +
                   $"Bulunamayan {hedef.Count - bulunan.Count} şirketin dönemini tablodaki " +
                   "\"Berat dönemi\" sütunundan seçin.");
    }

    /// <summary>Seçili satırların berat dönemini verilen periyoda ayarlar (null = seçimi kaldır).</summary>
    private void DonemDegistir(BeratPeriyodu? p)
    {
        // Several selected cells in one row map to the same TSatir, and Distinct collapses them so
        // each company is saved once.
        var secilen = _tablo.SelectedCells.Cast<DataGridViewCell>().Select(c => (TSatir)_tablo.Rows[c.RowIndex].Tag).Distinct().ToList();
        if (secilen.Count == 0) { Log.Uyari("Önce tablodan şirket seçin (satıra tıklayın)."); return; }
        foreach (var satir in secilen)
        {
            // A null p clears the stored period, and DonemHesapla then recomputes the row from
            // that.
            BeratDonemi.Kaydet(satir.S, _ayarlar, p);
            DonemHesapla(satir);
        }
        _tablo.Invalidate();
        Log.Bilgi($"{secilen.Count} şirketin berat dönemi " + (p.HasValue ? (p == BeratPeriyodu.Aylik ? "Aylık" : "3 Aylık") + " olarak kaydedildi." : "seçimi kaldırıldı."));
    }

    #endregion
    // ==========================================================
    #region Çalıştırma
    private void DugmeleriGuncelle(bool mesgul = false)
    {
        // Ready means a session token exists. While busy only the cancel button works, and the
        // first grid column becomes read-only so it can't be edited mid-run.
        var hazir = _garbebex?.Token != null;
        _baglan.Enabled = !mesgul;
        _baslat.Enabled = !mesgul && hazir;
        _kontrol.Enabled = !mesgul && hazir;
        foreach (var c in new[] { _adim1, _adim2, _adim3, _adim4 }) c.Enabled = !mesgul;
        _ayBitis.Enabled = !mesgul;
        _iptalBtn.Enabled = mesgul;
        _iptalBtn.Visible = mesgul;
        _yil.Enabled = !mesgul;
        _ay.Enabled = !mesgul;
        _tablo.Columns[0].ReadOnly = mesgul;
        _ilerleme.Visible = mesgul;
        UseWaitCursor = mesgul;
    }

    /// <summary>
    /// Runs one job with a fresh cancellation source and turns busy state on. Progress is created
    /// on the UI thread, so its callback updates _durumYazi there. Each exception type becomes a
    /// log message and a short status text, and nothing propagates to the event handler.
    /// </summary>
    private async Task Calistir(string ad, Func<IProgress<string>, CancellationToken, Task> islem)
    {
        _iptal = new CancellationTokenSource();
        DugmeleriGuncelle(mesgul: true);
        var ilerleme = new Progress<string>(m =>
        {
            _durumYazi.Text = m;
            Log.Detay(m);
        });
        try
        {
            _durumYazi.Text = ad + "...";
            await islem(ilerleme, _iptal.Token);
            _durumYazi.Text = ad + " tamamlandı.";
        }
        catch (OperationCanceledException)
        {
            Log.Uyari(ad + " iptal edildi.");
            _durumYazi.Text = "İptal edildi.";
        }
        catch (EDefterHatasi ex)
        {
            Log.Hata(ex.Message);
            // Only the first line goes to the status bar; the full message is in the log.
            _durumYazi.Text = "Hata: " + ex.Message.Split('\n')[0];
        }
        catch (HttpRequestException ex)
        {
            Log.Hata("Bağlantı hatası: " + ex.Message + ". İnternet bağlantınızı kontrol edin.");
            _durumYazi.Text = "Bağlantı hatası";
        }
        catch (Exception ex)
        {
            Log.Hata(ad + " sırasında beklenmeyen hata: " + ex.Message);
            // The full stack trace is kept at detail level only.
            Log.Detay(ex.ToString());
            _durumYazi.Text = "Hata";
        }
        finally
        {
            // Idle state is restored and _iptal is cleared even after errors, which the cancel
            // button and the year handler rely on to detect that no job is running.
            DugmeleriGuncelle();
            _iptal.Dispose();
            _iptal = null;
        }
    }
    #endregion
}
