/*
 * The rest of the main window's members: the layout helpers GorunumKur uses, connecting to
 * Garbebex, choosing the certificate and opening the signing session, the licence and settings
 * windows, the service-contract check, the GİB status query that sends nothing, the orphan-ledger
 * scan with its GİB rules, and the sample and Excel output of the tracking table.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Lisans;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm
{
    #region Görünüm yardımcıları
    /// <summary>
    /// Builds a flow panel that sizes itself to its children; with WrapContents off, they stay in
    /// one row or column along the flow direction instead of wrapping.
    /// </summary>
    private static FlowLayoutPanel Akis(DockStyle yer, Color zemin) =>
        new() { Dock = yer, BackColor = zemin, AutoSize = true, WrapContents = false };

    /// <summary>
    /// Transparent padding holder. The height stays 0 unless the caller passes one, so a Top or
    /// Bottom docked panel needs an explicit height to show.
    /// </summary>
    private static Panel Saydam(DockStyle yer, Padding bosluk, int yukseklik = 0) =>
        new() { Dock = yer, Padding = bosluk, BackColor = Color.Transparent, Height = yukseklik };

    /// <summary>
    /// When no colour is given, the label uses YaziIkinci. The margin of 8 left and 7 top offsets
    /// it from the previous control in a flow row.
    /// </summary>
    private static Label Yazi(string metin, Color? renk = null) =>
        new() { Text = metin, AutoSize = true, ForeColor = renk ?? YaziIkinci, BackColor = Color.Transparent, Margin = new Padding(8, 7, 0, 0) };

    /// <summary>Düz düğme; birincil olan vurgu renginde.</summary>
    private static void Dugmele(Button b, string metin, bool birincil = false)
    {
        // AutoSize lets the width follow the text, while MinimumSize keeps every button at least
        // 30 pixels tall.
        b.Text = metin; b.AutoSize = true; b.MinimumSize = new Size(0, 30); b.Margin = new Padding(6, 0, 0, 0);
        // UseVisualStyleBackColor must be false, or the BackColor set below is ignored and the
        // system button colour shows.
        b.FlatStyle = FlatStyle.Flat; b.UseVisualStyleBackColor = false; b.Cursor = Cursors.Hand;
        // A primary button gets the accent colour for fill and border with white text; the others
        // are white with the theme text colour and a dark border.
        b.BackColor = birincil ? Tema.Vurgu : Color.White;
        b.ForeColor = birincil ? Color.White : Tema.Yazi;
        b.FlatAppearance.BorderColor = birincil ? Tema.Vurgu : CizgiKoyu;
    }

    /// <summary>Pencere zeminini (yukarıdan aşağı koyulaşan metal) pencere boyutunda yeniden çizer.</summary>
    private void MetalYenile()
    {
        // A minimised or zero-sized window is skipped, because a Bitmap cannot be created with a
        // width or height of 0.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        // The old bitmap is kept until the new one is assigned, so BackgroundImage never points at
        // a disposed image while it is being replaced.
        var eski = _metal;
        _metal = new Bitmap(ClientSize.Width, ClientSize.Height);
        // An angle of 90 degrees runs the gradient top to bottom, from a light blue-grey to the
        // form's own BackColor.
        using (var g = Graphics.FromImage(_metal))
        using (var firca = new LinearGradientBrush(new Rectangle(Point.Empty, ClientSize), Color.FromArgb(236, 240, 244), BackColor, 90f))
            g.FillRectangle(firca, 0, 0, _metal.Width, _metal.Height);
        BackgroundImage = _metal;
        // Disposed only after the new image is in place; on the first call there is no old bitmap.
        eski?.Dispose();
    }

    /// <summary>
    /// These wrappers call the EkranOlaylari handlers directly with synthetic event arguments, so
    /// the same code runs as for a real paint, click or selection event. Olaylar is created on
    /// first use.
    /// </summary>
    private void GostergeCiz(Graphics g) => Olaylar.GostergeCizimi(_gosterge, new PaintEventArgs(g, _gosterge.ClientRectangle));
    private void GunluguAcKapa() => Olaylar.GunlukTikla(_gunluk, EventArgs.Empty);
    private void DonemleriYenile() => Olaylar.DonemleriYenile(_ay, EventArgs.Empty);
    #endregion

    #region Bağlantı
    private async Task Baglan()
    {
        // The customer number must parse as a long and the user name must be non-empty after
        // trimming. The password is checked only for length and is never trimmed.
        if (!long.TryParse(_musteriNo.Text.Trim(), out var musteriNo) || _kullanici.Text.Trim().Length == 0 || _parola.Text.Length == 0)
        {
            Log.Uyari("Garbebex girişi için Müşteri No (sayı), kullanıcı adı ve parolayı yazın.");
            // Shows the login row again so the missing fields can be filled in.
            _girisSatiri.Visible = true;
            return;
        }
        _ayarlar.MusteriNo = musteriNo;
        _ayarlar.KullaniciAdi = _kullanici.Text.Trim();
        _ayarlar.ParolayiHatirla = _hatirla.Checked;
        // The password is stored only when "remember" is ticked; otherwise an empty string
        // overwrites any password stored earlier.
        _ayarlar.Parola = _hatirla.Checked ? _parola.Text : "";
        // A failed save is only logged, and the connection attempt goes on.
        try { _ayarlar.Kaydet(); } catch (Exception e) { Log.Uyari("Ayarlar kaydedilemedi: " + e.Message); }
        // Stays null unless the login call inside Calistir returns a result; the null check after
        // Calistir relies on this to stop.
        GirisSonucu? giris = null;
        await Calistir("Garbebex'ya bağlanma", async (ilerleme, iptal) =>
        {
            // Uses the contract downloaded by ServisKontrolu when there is one, otherwise the
            // bundled WSDL resource. A new client replaces the old one on every connect.
            _garbebex = new GarbebexIstemci(_garbebexSozlesme ?? Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
            ilerleme.Report($"Garbebex'ya bağlanılıyor ({Ay:00}/{Yil})...");
            // The password comes from the text box rather than from the settings, so login works
            // even when it was not remembered.
            giris = await _garbebex.Giris(musteriNo, _ayarlar.KullaniciAdi, _parola.Text, Yil, Ay);
        });
        // Runs before the null check, so the badges are updated after a failed login too.
        RozetleriGuncelle();
        if (giris == null) return;
        Log.Basari($"Garbebex'ya bağlanıldı: {giris.Sirketler.Count} şirket.");
        // Sunucu daha yeni bir istemci sürümü bildiriyorsa uyarı bandında gösterilir.
        if (giris.SunucuSurumu is { Length: > 0 } surum && surum != Profil.Aktif.Garbebex.IstemciSurumu)
        {
            // The link is appended only when it is non-empty. Only an explicit false for
            // SurumleDevamEdilebilir chooses the "cannot continue" text; any other value gives the
            // "can continue for now" text.
            _uyari.Text = $"Garbebex yeni bir istemci sürümü bildiriyor: {surum}{(giris.SurumLinki is { Length: > 0 } l ? " (" + l + ")" : "")}. " +
                (giris.SurumleDevamEdilebilir == false ? "Bu sürümle devam edilemez; programın güncellenmesi gerekir." : "Şimdilik bu sürümle devam edilebilir.");
            _uyari.Visible = true;
            Log.Uyari(_uyari.Text);
        }
        // Fills the company list from the login result. Hiding the login row and refreshing the
        // buttons happen only after a successful login.
        SirketleriYukle(giris.Sirketler);
        _girisSatiri.Visible = false;
        DugmeleriGuncelle();
    }

    /// <summary>Garbebex ve GİB servis sözleşmelerini yayındakiyle karşılaştırır.</summary>
    internal async Task ServisKontrolu(bool elle)
    {
        // With elle true the full report is also shown in a message box; otherwise only the log
        // and the warning banner are updated.
        var sorunlar = new List<string>();
        var rapor = "";
        try
        {
            // Each check returns the downloaded contract and a report. For GİB only the report is
            // used.
            var (yeni, garbebex) = await SozlesmeDenetcisi.Denetle("Garbebex", "sozlesme/garbebex.wsdl", Profil.Aktif.Garbebex.WsdlUrl);
            var (_, gib) = await SozlesmeDenetcisi.Denetle("GİB", "sozlesme/gib.wsdl", Profil.Aktif.Gib.WsdlUrl);
            // İndirilen güncel Garbebex sözleşmesi istemciye verilir; istekler onunla kurulur.
            if (garbebex.Erisildi) { _garbebexSozlesme = yeni; _garbebex?.SozlesmeyiGuncelle(yeni); }
            // A report counts as a problem when it is critical or the service could not be
            // reached. Only the first line of its summary goes to the banner, while the full
            // summary is logged.
            foreach (var r in new[] { garbebex, gib })
            {
                if (r.Kritik || !r.Erisildi) { sorunlar.Add(r.Ozet().Split('\n')[0]); Log.Uyari(r.Ozet()); }
                else Log.Detay(r.Ozet());
            }
            rapor = garbebex.Ozet() + "\n\n" + gib.Ozet();
        }
        catch (Exception e)
        {
            // An exception from either check replaces the whole report with this single message.
            sorunlar.Add("Servis kontrolü yapılamadı: " + e.Message);
            Log.Uyari(sorunlar[^1]);
            rapor = sorunlar[^1];
        }
        // The awaited checks can finish after the window has closed, so the controls are not
        // touched then.
        if (IsDisposed) return;
        // The banner is only set here, never hidden, so an earlier warning stays visible when this
        // check finds nothing.
        if (sorunlar.Count > 0) { _uyari.Text = string.Join("   ", sorunlar); _uyari.Visible = true; }
        if (elle) MessageBox.Show(this, rapor, "Servis kontrolü", MessageBoxButtons.OK, sorunlar.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }
    #endregion

    #region İmza
    /// <summary>
    /// A non-empty path in the settings wins; otherwise the library is searched for, and the result
    /// can be null.
    /// </summary>
    private string? KartKutuphanesi() => _ayarlar.Pkcs11Kutuphanesi is { Length: > 0 } k ? k : Pkcs11Imzaci.KutuphaneBul();

    /// <summary>Seçili kaynaktaki (depo ya da kart) imza sertifikalarını listeler; son seçileni yeniden seçer.</summary>
    internal void SertifikalariYukle()
    {
        // Remembers the current selection's thumbprint, or the last saved one, so the same
        // certificate is reselected after the list is rebuilt.
        var onceki = (_sertifika.SelectedItem as SertifikaSecenegi)?.Sertifika.Thumbprint ?? _ayarlar.SonSertifikaParmakIzi;
        _sertifika.Items.Clear();
        try
        {
            // Reading from the card throws when no PKCS#11 library is found. The catch below only
            // logs it, leaving the list empty.
            var liste = _depo.Checked ? WindowsImzaci.Sertifikalar()
                : Pkcs11Imzaci.Sertifikalar(KartKutuphanesi() ?? throw new EDefterHatasi("Kart sürücüsü (PKCS#11) bulunamadı; Ayarlar'dan seçin."))
                    .Select(k => k.Sertifika).ToList();
            foreach (var c in liste) _sertifika.Items.Add(new SertifikaSecenegi(c, SertifikaYardimci.Gorunen(c)));
        }
        catch (Exception e) { Log.Uyari("Sertifikalar okunamadı: " + e.Message); }
        // Picks the certificate with the remembered thumbprint, else the first item. With an empty
        // list the selection becomes null.
        _sertifika.SelectedItem = _sertifika.Items.Cast<SertifikaSecenegi>().FirstOrDefault(x => x.Sertifika.Thumbprint == onceki)
            ?? _sertifika.Items.Cast<object>().FirstOrDefault();
        RozetleriGuncelle();
    }

    /// <summary>Açık imza oturumunu ya da seçili sertifikayla yeni bir oturum (kartta PIN sorulur) verir; vazgeçilirse null.</summary>
    internal OturumImzaci? ImzaciAl()
    {
        // An open session is reused until it reports Gecersiz, so the PIN is asked once per
        // session.
        if (_imzaOturumu is { Gecersiz: false }) return _imzaOturumu;
        if (_sertifika.SelectedItem is not SertifikaSecenegi secim)
        {
            Log.Uyari("İmza sertifikası seçilmedi (e-İmza rozetine tıklayıp seçin).");
            return null;
        }
        try
        {
            IImzaci ic;
            if (_depo.Checked) ic = new WindowsImzaci(secim.Sertifika);
            else
            {
                // Cancelling the PIN dialog, or leaving the PIN empty, returns null without
                // logging anything.
                var pin = PinSor();
                if (pin == null) return null;
                ic = new Pkcs11Imzaci(KartKutuphanesi() ?? throw new EDefterHatasi("Kart sürücüsü (PKCS#11) bulunamadı; Ayarlar'dan seçin."), secim.Sertifika, pin);
            }
            var oturum = new OturumImzaci(ic);
            // The session is tested before it is stored, so a session whose test throws is never
            // kept in _imzaOturumu.
            oturum.ImzaTesti();
            _imzaOturumu = oturum;
        }
        catch (Exception e)
        {
            Log.Hata("İmza oturumu açılamadı: " + e.Message);
            return null;
        }
        // The source and thumbprint are saved only after a working session exists;
        // SertifikalariYukle uses the thumbprint on its next run.
        _ayarlar.ImzaKaynagi = _depo.Checked ? ImzaKaynagi.WindowsSertifikaDeposu : ImzaKaynagi.Pkcs11;
        _ayarlar.SonSertifikaParmakIzi = secim.Sertifika.Thumbprint;
        _ayarlar.Kaydet();
        // Shows the subject's simple name of the certificate now in use.
        _imzaDurumu.Text = "İmza: " + secim.Sertifika.GetNameInfo(X509NameType.SimpleName, false);
        RozetleriGuncelle();
        return _imzaOturumu;
    }

    private string? PinSor()
    {
        // A small modal dialog built in code. AcceptButton and CancelButton make Enter confirm and
        // Esc cancel.
        using var f = new Form { Text = "Kart PIN'i", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, Font = Font, ClientSize = new Size(300, 92) };
        var pin = new TextBox { Left = 12, Top = 14, Width = 276, UseSystemPasswordChar = true };
        var tamam = new Button { Text = "Tamam", Left = 116, Top = 52, Width = 82, Height = 28, DialogResult = DialogResult.OK };
        var iptal = new Button { Text = "Vazgeç", Left = 206, Top = 52, Width = 82, Height = 28, DialogResult = DialogResult.Cancel };
        f.Controls.AddRange([pin, tamam, iptal]);
        f.AcceptButton = tamam; f.CancelButton = iptal;
        // An empty PIN is treated like cancelling, so the caller gets null.
        return f.ShowDialog(this) == DialogResult.OK && pin.Text.Length > 0 ? pin.Text : null;
    }

    internal void ImzaOturumunuKapat(bool sessiz)
    {
        var oturum = _imzaOturumu;
        // The field is cleared before Kapat, so ImzaciAl cannot hand out a session that is being
        // closed.
        _imzaOturumu = null;
        oturum?.Kapat();
        // With sessiz true the session is still closed, but the label, log and badges are left
        // alone.
        if (sessiz) return;
        _imzaDurumu.Text = "";
        Log.Bilgi(oturum == null ? "Açık imza oturumu yok." : "İmza oturumu kapatıldı; bir sonraki imzada PIN yeniden sorulacak.");
        RozetleriGuncelle();
    }
    #endregion

    #region Pencereler
    internal void AyarlarAc()
    {
        using var f = new AyarlarForm(_ayarlar);
        // Settings are saved and the badges refreshed only when the dialog ends with OK.
        if (f.ShowDialog(this) != DialogResult.OK) return;
        _ayarlar.Kaydet();
        RozetleriGuncelle();
    }

    private void LisansAc()
    {
        using var f = new LisansForm(Font);
        f.ShowDialog(this);
        // Refreshes the licence text whatever the dialog returned.
        LisansDurumuGuncelle();
    }

    /// <summary>LisansYoneticisi.Degisti başka bir iş parçacığından gelebilir.</summary>
    private void LisansDurumuGuncelle()
    {
        // Checked first, because BeginInvoke on a disposed window throws.
        if (IsDisposed) return;
        // When called from another thread, the update is re-queued onto the UI thread and this
        // call returns at once.
        if (InvokeRequired) { BeginInvoke(new Action(LisansDurumuGuncelle)); return; }
        _lisansDurumu.Text = LisansYoneticisi.DurumMetni();
    }

    internal static void KlasorAc(string klasor)
    {
        if (Directory.Exists(klasor)) Ac(klasor);
        else Log.Uyari("Klasör yok: " + klasor);
    }

    /// <summary>Klasörü ya da adresi sistemin varsayılan programıyla açar.</summary>
    internal static void Ac(string adres)
    {
        // UseShellExecute lets the shell pick the default program for a folder or address. A
        // failure is only logged.
        try { Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true }); }
        catch (Exception e) { Log.Uyari($"{adres} açılamadı: {e.Message}"); }
    }

    /// <summary>Seçilen imzalı dosyaları --dogrula gibi denetler: imza, şema (XSD), iş kuralları (Schematron).</summary>
    internal void DosyaDogrula()
    {
        // Several files can be picked. The dialog opens in the output folder when that folder
        // exists.
        using var d = new OpenFileDialog { Title = "İmzalı dosyayı doğrula", Filter = "e-Defter (*.xml)|*.xml|Tüm dosyalar (*.*)|*.*", Multiselect = true,
            InitialDirectory = Directory.Exists(_ayarlar.CiktiKlasoru) ? _ayarlar.CiktiKlasoru : "" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        var rapor = new StringBuilder();
        int toplamHata = 0;
        foreach (var dosya in d.FileNames)
        {
            rapor.AppendLine("== " + Path.GetFileName(dosya));
            try
            {
                var icerik = File.ReadAllText(dosya);
                var imza = ImzaDogrulayici.Dogrula(icerik);
                rapor.AppendLine($"  İmza: {(imza.Gecerli ? "GEÇERLİ" : "GEÇERSİZ")}");
                foreach (var h in imza.Hatalar) rapor.AppendLine("    ! " + h);
                var xsd = SemaDogrulayici.Dogrula(icerik);
                rapor.AppendLine($"  Şema (XSD): {(xsd.Count == 0 ? "geçerli" : $"{xsd.Count} hata")}");
                foreach (var h in xsd.Take(10)) rapor.AppendLine("    ! " + h);
                // The error total counts an invalid signature as 1 and adds every XSD error. Only
                // the first 10 XSD errors are listed, but all of them are counted.
                toplamHata += (imza.Gecerli ? 0 : 1) + xsd.Count;
                // Schematron runs only when the book type can be read from the file name;
                // otherwise the file ends after the signature and XSD checks.
                if (DefterTuruYardimci.DosyaAdindan(dosya) is not { } tur) continue;
                var sch = SchematronDogrulayici.Dogrula(icerik, tur, Path.GetFileName(dosya));
                rapor.AppendLine($"  Schematron ({tur}): {(sch.Count == 0 ? "geçerli" : $"{sch.Count} hata")}");
                foreach (var h in sch.Take(10)) rapor.AppendLine("    ! " + h);
                // As with XSD, all Schematron errors are counted even though only 10 are listed.
                toplamHata += sch.Count;
            }
            catch (Exception e) { rapor.AppendLine("  ! doğrulanamadı: " + e.Message); toplamHata++; }
        }
        // The log level is success only when no file had an error or exception.
        Log.Yaz(rapor.ToString().TrimEnd(), toplamHata == 0 ? LogSeviye.Basari : LogSeviye.Uyari);
        MessageBox.Show(this, rapor.ToString(), "İmzalı dosya doğrulama", MessageBoxButtons.OK, toplamHata == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
    #endregion

    #region GİB
    /// <summary>
    /// Seçili şirket ve aylarda GİB'e gönderilmiş paketlerin durumunu sorar, onaylı beratları indirir;
    /// hiçbir şey göndermez (sıra reddi alan paket de yeniden gönderilmez).
    /// </summary>
    internal async Task DurumSorgula(bool sadeceSorgu)
    {
        var secili = SeciliSirketler();
        if (secili.Count == 0) { Log.Uyari("Önce tablodan şirket seçin."); return; }
        // A signer is needed even for a status query, because GibIstemci is built with it. Without
        // one the method stops quietly, since ImzaciAl has already logged why.
        var imzaci = ImzaciAl();
        if (imzaci == null) return;
        // The year is captured before the async work so that changing the period in the UI during
        // the run does not affect it.
        int yil = Yil;
        // The range from Ay to AyBitis is inclusive; for example, Ay 3 and AyBitis 5 give months
        // 3, 4 and 5.
        var aylar = Enumerable.Range(Ay, AyBitis - Ay + 1).ToList();
        await Calistir("GİB durum sorgusu", async (ilerleme, iptal) =>
        {
            var gib = new GibIstemci(imzaci);
            foreach (var s in secili)
                foreach (var ay in aylar)
                {
                    var klasor = DefterIsleyici.AyKlasoru(_ayarlar.CiktiKlasoru, s, yil, ay);
                    // A month with no output folder was never produced here, so there is nothing
                    // to ask GİB about.
                    if (!Directory.Exists(klasor)) continue;
                    // Called on every existing folder before its status is asked.
                    GibKayit.EskiIsaretleriTasi(klasor);
                    // Kümede zaten bulunan paket AyGibDurumu'nda yeniden gönderilmez.
                    var (durum, mesaj) = await AyGibDurumu(gib, klasor, sadeceSorgu, BeratPaketleri(klasor).ToHashSet(), ilerleme, iptal);
                    // Approved only when both a KB and a YB berat zip with the GIB- prefix are in
                    // the folder.
                    bool onayli = Directory.GetFiles(klasor, "GIB-*-KB-*.zip").Length > 0 && Directory.GetFiles(klasor, "GIB-*-YB-*.zip").Length > 0;
                    // A rejection wins over processing, and processing wins over the zips; for
                    // example, a month with a Red state shows the rejection even when the zips are
                    // present.
                    var sonuc = durum == AyGib.Red ? "✖ " + mesaj : durum == AyGib.Isleniyor ? "⏳ GİB hâlâ işliyor" : onayli ? "✔ onaylı berat indi" : "";
                    if (sonuc.Length == 0) continue; // GİB'e gönderilmiş paket yok
                    SirketDurumu(s, $"{ay:00}: {sonuc}");
                    // Besides the company status text, the month's step result is recorded; the
                    // HTur and the text give the next step as writing to Garbebex.
                    AdimSonucu(s, ay, sonuc, HTur.LucayaYaz, "GİB onaylı berat indi; Garbebex'ya yazılacak.");
                }
        });
        // The tracking table is saved once, after every company and month has been handled.
        TakipKaydet();
    }

    /// <summary>
    /// Durum bir ret değil, geçici: GİB sunucu hatası ya da açıklamasız -1 (GibIstemci.Durum, durum
    /// kodu gelmeyen yanıtı -1 sayar).
    /// </summary>
    internal static bool GeciciGibDurumu(GibDurum d) =>
        d.Kod == -1 && string.IsNullOrWhiteSpace(d.Aciklama) || GeciciGibHatasi(d.Aciklama);

    /// <summary>Paket GİB'de yok mu: 304 ya da "bulunamadı".</summary>
    internal static (bool Yok, string Aciklama) GibYokMu(GibDurum? d, string? hata) =>
        (hata is not null ? hata.Contains("[304]") || hata.Contains("bulunamad", StringComparison.OrdinalIgnoreCase) : d is not null && BulunamadiMi(d))
            ? (true, "GİB'de yok")
            : (false, hata ?? d?.ToString() ?? "GİB yanıtı yok");

    /// <summary>
    /// Garbebex'daki ay silinebilir mi: GİB'de yoksa ya da GİB reddettiyse evet. Onaylı (0), işlenen
    /// (-2), başka imzayla gönderilmiş (305) ya da geçici hata alan paketin ayı silinmez.
    /// </summary>
    internal static (bool Silinebilir, bool Reddedilmis, string Aciklama) GibSilinebilir(GibDurum? d, string? hata)
    {
        // For example, an error message containing "[304]" gives "not in GİB" and returns
        // deletable and not rejected here.
        var (yok, aciklama) = GibYokMu(d, hata);
        if (yok) return (true, false, aciklama);
        // With neither a status nor a "not found" error, GİB's state is unknown, so the month is
        // kept.
        if (d is null) return (false, false, "GİB'e sorulamadı: " + aciklama);
        if (d.Islendi) return (false, false, "GİB'de onaylı");
        if (d.Isleniyor) return (false, false, "GİB'de işleniyor");
        // Code 305 and temporary states block deletion just as approval does. Only the statuses
        // left after these checks count as a rejection.
        if (d.Kod == 305 || GeciciGibDurumu(d)) return (false, false, "GİB'e sorulamadı: " + d);
        // Whitespace in GİB's text is collapsed so a multi-line message fits on one line.
        return (true, true, "GİB reddetti: " + Regex.Replace(d.Aciklama, @"\s+", " ").Trim());
    }

    /// <summary>
    /// Bir şirketin yılında Garbebex'da defteri olan ama GİB'de onaylı beratı olmayan aylar. Sondan
    /// başa bakılır; GİB'de onaylı, işlenen ya da durumu bilinmeyen ilk ayda durulur: o ay (not olarak
    /// döner) ve öncesi listelenmez.
    /// </summary>
    internal static async Task<(List<SahipsizAy> Bulunan, string? GibNotu)> SahipsizTara(GarbebexIstemci garbebex, Ayarlar ayarlar,
        GibIstemci gib, Sirket s, int yil, IProgress<string> ilerleme, CancellationToken iptal)
    {
        var bulunan = new List<SahipsizAy>();
        // Runs from December back to January and returns as soon as a month blocks, together with
        // the months found after it.
        for (int ay = 12; ay >= 1; ay--)
        {
            iptal.ThrowIfCancellationRequested();
            // Months outside the company's fiscal period are skipped, not treated as blocking.
            if (!OnKontrol.AyDonemde(s, yil, ay)) continue;
            ilerleme.Report($"{s.KisaAd} {ay:00}/{yil}: Garbebex ve GİB'de aranıyor...");
            var parcalar = await garbebex.AyinParcalari(s.DonemId, yil, ay);
            // A month with no parts in Garbebex is skipped, and the scan goes on to earlier
            // months.
            if (parcalar.Count == 0) continue;
            var durumlar = new List<(bool Silinebilir, bool Reddedilmis, string Aciklama)>();
            // Each distinct part suffix is asked for both KB and YB, so two suffixes make four
            // queries. The package name joins identity, year and two-digit month, type and suffix.
            foreach (var ek in parcalar.Select(p => p.ParcaEki).Distinct())
                foreach (var tur in new[] { "KB", "YB" })
                {
                    GibDurum? d = null;
                    string? hata = null;
                    // Only EDefterHatasi is caught; its message is passed to GibYokMu, which looks
                    // for "[304]" or "bulunamad". Other exceptions end the whole scan.
                    try { d = await gib.Durum($"{s.Kimlik}-{yil}{ay:00}-{tur}-{ek}", iptal); }
                    catch (EDefterHatasi e) { hata = e.Message; }
                    durumlar.Add(GibSilinebilir(d, hata));
                }
            // The first status that blocks deletion stops the scan. That month and all earlier
            // ones are not listed, and its reason becomes the returned note.
            if (durumlar.FirstOrDefault(x => !x.Silinebilir) is { Aciklama: { } engel }) return (bulunan, $"{ay:00}/{yil}: {engel}");
            var reddedilen = durumlar.Where(x => x.Reddedilmis).Select(x => x.Aciklama).Distinct().ToList();
            // GİB'de olmayan ama klasörde imzalı defteri olan ay gönderilmeyi bekliyordur, sahipsiz değildir.
            var klasor = DefterIsleyici.AyKlasoru(ayarlar.CiktiKlasoru, s, yil, ay);
            // Only files whose names do not start with GIB- count, so downloaded berats are not
            // mistaken for locally signed books.
            if (reddedilen.Count == 0 && Directory.Exists(klasor) && Directory.GetFiles(klasor, "*-YB-*.xml").Any(f => !Path.GetFileName(f).StartsWith("GIB-")))
                return (bulunan, $"{ay:00}/{yil}: GİB'de yok ama klasörde imzalı defter var");
            // Parca holds the number of parts in Garbebex. The month is marked rejected when any
            // of its packages was rejected.
            bulunan.Add(new SahipsizAy(s, ay, parcalar.Count,
                reddedilen.Count > 0 ? string.Join("; ", reddedilen) : "GİB'de yok; klasörde imzalı defter yok", reddedilen.Count > 0));
        }
        // The note is null when all twelve months were examined without a block.
        return (bulunan, null);
    }
    #endregion

    #region Takip çıktısı
    /// <summary>Örnek takip tablosu (ekran görüntüsü ve deneme için): çeşitli durumlarda yedi şirket.</summary>
    internal static List<KSatir> TakipOrnegi()
    {
        // OrnekSatirEkle gets this holder by ref and adds the sample rows to its list.
        var ornekler = new OrnekSatirlar { Satirlar = [] };
        // Step results shared by several patterns.
        var olustu = ("1. Garbebex Hazırlık", "✔ Garbebex'da defter oluşturulmuş", KSonuc.Gecti);
        var imzali = ("2. Defter Oluştur", "✔ İmzalı (17 dosya)", KSonuc.Gecti);
        var onayli = ("3. GİB", "✔ GİB onaylı beratlar indirilmiş", KSonuc.Gecti);
        // Maps each pattern letter to the steps shown for that month. Every letter used in the
        // patterns below must be a key here, or the lookup throws.
        var desenler = new Dictionary<char, (string Ad, string Durum, KSonuc Sonuc)[]>
        {
            ['T'] = [olustu, imzali, onayli, ("4. Garbebex'ya Yaz", "✔ Garbebex kaydı güncel", KSonuc.Gecti)],
            ['L'] = [olustu, imzali, onayli, ("4. Garbebex'ya Yaz", "○ Garbebex'ya yazılacak 3/8 değer var", KSonuc.Gecti)],
            ['G'] = [olustu, imzali, ("3. GİB", "⏳ GİB'e gönderildi, onay bekleniyor", KSonuc.Gecti)],
            ['İ'] = [olustu, ("2. Defter Oluştur", "○ Henüz imzalanmadı", KSonuc.Gecti)],
            ['D'] = [("1. Garbebex Hazırlık", "○ Defter henüz oluşturulmadı", KSonuc.Gecti)],
            ['H'] = [olustu, ("2. Defter Oluştur", "✖ Yevmiye: Fiş 00013 (07.01.2026): fişte en az iki satır olmalı (tek satırlı fiş)", KSonuc.Takildi)],
            ['R'] = [olustu, imzali, ("GİB Portal", "✖ GİB reddetti (YB): Bir önceki döneme ait yüklenmiş yevmiye beratı bulunmamaktadır", KSonuc.Takildi)],
            ['Y'] = [olustu, imzali, ("GİB Portal", "◇ GİB'e sorulamadı: paketler başka bir imzayla gönderilmiş, bu kartın sorgu yetkisi yok", KSonuc.Gecti),
                ("3. GİB", "○ GİB'e henüz gönderilmedi", KSonuc.Gecti)],
            ['B'] = [("Sıra", "Önceki ay takıldığı için bu ay işlenemez", KSonuc.Takildi)],
        };
        // Builds a sample company; the second constructor argument is 100 plus the number and the
        // period always ends on 31/12/2026. The company that starts on 16/06/2026 uses five
        // leading spaces, so its pattern begins at June.
        static Sirket S(int no, string ad, string bas, string? vkn, long? tckn = null) => new(no, 100 + no, ad, bas, "31/12/2026", vkn, tckn);
        // Desenin her harfi bir ayın durumu; boşluk o ayı atlar (mali dönem dışında).
        foreach (var (s, desen) in new[]
        {
            (S(1, "ALFA İNŞAAT A.Ş.", "01/01/2026", "1111111111"), "TTTTTTTTLG"),
            (S(2, "BETA GIDA LTD. ŞTİ.", "01/01/2026", "2222222222"), "TTTTTHBB"),
            (S(3, "GAMA TEKSTİL", "01/01/2026", null, 33333333333), "TTTTTTTTTGİD"),
            (S(4, "DELTA LOJİSTİK A.Ş.", "01/01/2026", "4444444444"), "TTTTYYYY"),
            (S(5, "EPSİLON YAZILIM LTD. ŞTİ.", "01/01/2026", "5555555555"), "TTTRBB"),
            (S(6, "ZETA ENERJİ A.Ş.", "16/06/2026", "6666666666"), "     TTLİ"),
            (S(7, "ETA DANIŞMANLIK", "01/01/2026", "7777777777"), "TTTTTTTTTTT"),
        })
            for (int ay = 1; ay <= desen.Length; ay++)
                if (desen[ay - 1] != ' ') OrnekSatirEkle(s, ay, desenler[desen[ay - 1]], ref ornekler);
        // Ordered by company, then by month.
        return ornekler.Satirlar;
    }

    /// <summary>TakipMetni'nin içeriğini Excel (.xlsx) dosyasına yazar; ay hücreleri Turler renklerinde.</summary>
    internal static void TakipXlsx(Takip t, string yol)
    {
        // Rows are collected as sheet XML. n is incremented before each row is written, so the
        // first row is number 1.
        var satirlar = new StringBuilder();
        int n = 0;
        // Cell i of a row goes to XlsxHucresi with the current row number. Calling it with no
        // cells writes an empty row used as a spacer.
        void Satir(params (string Metin, int Stil)[] h) =>
            satirlar.Append($"<row r=\"{++n}\">").Append(string.Concat(h.Select((x, i) => XlsxHucresi(i, n, x.Metin, x.Stil)))).Append("</row>");
        // Style 1 is the bold font; style 0 is the plain default.
        Satir((TakipBaslik(t), 1));
        Satir(TakipSayilar(t).Select(x => ($"{x.Etiket}: {x.Sayi}", 0)).ToArray());
        Satir();
        // Fifteen header columns (company, VKN, 01 to 12, next step) match the four column width
        // ranges in sheet1.xml: 1, 2, 3 to 14 and 15.
        Satir(new[] { "Şirket", "VKN" }.Concat(Enumerable.Range(1, 12).Select(a => a.ToString("00"))).Append("Sıradaki").Select(x => (x, 1)).ToArray());
        // Ay hücresinin stili 2 + tür: Turler'deki zemin ve yazı rengi.
        foreach (var s in t.Satirlar)
            Satir(new[] { (s.S.KisaAd, 0), (s.S.Kimlik, 0) }.Concat(s.Aylar.Select(h => (h.Harf, 2 + (int)h.Tur))).Append((s.Siradaki, 0)).ToArray());
        Satir();
        // Legend row listing each type's label and name.
        Satir(("Gösterge: " + string.Join(" · ", Turler.Select(x => x.Etiket + " " + x.Ad)), 0));
        if (t.Notlar.Count > 0)
        {
            Satir();
            Satir(("Notlar", 1));
            // The note number is coloured by its type, like a month cell.
            foreach (var x in t.Notlar) Satir((x.No, 2 + (int)x.Tur), (x.Sirket, 0), (x.Aylar, 0), (x.Metin, 0));
        }
        // Gives ARGB hex with full alpha; for example, RGB (255, 128, 0) becomes "FFFF8000".
        static string Renk(Color c) => $"FF{c.R:X2}{c.G:X2}{c.B:X2}";
        const string Ana = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", Iliski = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // The smallest set of parts that forms a one-sheet workbook. In styles.xml, entries 0 and
        // 1 are the default and bold, and entry 2 + i belongs to Turler[i]. Fills 0 and 1 are the
        // reserved none and gray125 patterns. So style 2 + (int)Tur only gives the right colour
        // while HTur values match the positions in Turler.
        var parcalar = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/></Types>",
            ["_rels/.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + Iliski + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = $"<workbook xmlns=\"{Ana}\" xmlns:r=\"{Iliski}\"><sheets><sheet name=\"Takip {t.Yil}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"" + Iliski + "/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                "<Relationship Id=\"rId2\" Type=\"" + Iliski + "/styles\" Target=\"styles.xml\"/></Relationships>",
            ["xl/styles.xml"] = $"<styleSheet xmlns=\"{Ana}\"><fonts count=\"{2 + Turler.Length}\"><font><sz val=\"10\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"10\"/><name val=\"Calibri\"/></font>" +
                string.Concat(Turler.Select(x => $"<font><b/><sz val=\"10\"/><color rgb=\"{Renk(x.Yazi)}\"/><name val=\"Calibri\"/></font>")) +
                $"</fonts><fills count=\"{2 + Turler.Length}\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>" +
                string.Concat(Turler.Select(x => $"<fill><patternFill patternType=\"solid\"><fgColor rgb=\"{Renk(x.Arka)}\"/></patternFill></fill>")) +
                $"</fills><borders count=\"1\"><border/></borders><cellStyleXfs count=\"1\"><xf/></cellStyleXfs><cellXfs count=\"{2 + Turler.Length}\"><xf/><xf fontId=\"1\" applyFont=\"1\"/>" +
                string.Concat(Turler.Select((_, i) => $"<xf fontId=\"{2 + i}\" fillId=\"{2 + i}\" applyFont=\"1\" applyFill=\"1\" applyAlignment=\"1\"><alignment horizontal=\"center\"/></xf>")) +
                "</cellXfs></styleSheet>",
            ["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{Ana}\"><cols><col min=\"1\" max=\"1\" width=\"34\" customWidth=\"1\"/><col min=\"2\" max=\"2\" width=\"13\" customWidth=\"1\"/>" +
                "<col min=\"3\" max=\"14\" width=\"5\" customWidth=\"1\"/><col min=\"15\" max=\"15\" width=\"36\" customWidth=\"1\"/></cols>" +
                $"<sheetData>{satirlar}</sheetData></worksheet>",
        };
        // ZipFile.Open in Create mode will not overwrite an existing file, so any old file is
        // removed first.
        if (File.Exists(yol)) File.Delete(yol);
        using var zip = ZipFile.Open(yol, ZipArchiveMode.Create);
        // Each part is written as UTF-8 without a byte order mark, after an XML declaration.
        foreach (var (ad, xml) in parcalar)
            using (var yazici = new StreamWriter(zip.CreateEntry(ad).Open(), new UTF8Encoding(false)))
                yazici.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
    }

    /// <summary>
    /// Any format other than Pdf is saved as xlsx.
    /// </summary>
    internal void DisaAktar(CiktiBicimi bicim) => TabloKaydet(bicim == CiktiBicimi.Pdf ? "pdf" : "xlsx");
    #endregion
}
