/*
 * Runs part of the main form's monthly flow: it checks each month's receipt packages with the tax
 * authority, blocks duplicate submissions, writes computed summary values back to the accounting
 * package, and shows a results table. AyGibDurumu walks a folder's packages in send order. It
 * downloads approved receipts, leaves transient errors for the next round, and resends a package
 * rejected for order once. GibdeVarMi uses PaketGibdeMi to ask about every KB/YB package id of a
 * month before anything is signed. Step results are strings whose first character (✔, ⏳, ✖, ⛔)
 * encodes the outcome, and AdimSonucu and AkisRaporu both branch on that prefix.
 */
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Gib;
using TaltaVik.Servis;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    /// <summary>
    /// Klasördeki berat paketlerinin GİB durumunu sırayla sorgular; onaylananların
    /// beratını indirir, sıra reddi alanı bir kez yeniden gönderir.
    /// </summary>
    private static async Task<(AyGib Durum, string Aciklama)> AyGibDurumu(
        GibIstemci gib, string klasor, bool sadeceSorgu, HashSet<string> yenidenGonderilen,
        IProgress<string> ilerleme, CancellationToken iptal)
    {
        // Set whenever a package is still pending or hit a transient error; at the end it decides
        // between Isleniyor and Bitti.
        var isleniyor = false;
        // Packages are handled in GonderimSirasi order, and the first hard rejection returns at
        // once, so later packages are not queried in that round.
        foreach (var yol in BeratPaketleri(klasor).OrderBy(GonderimSirasi))
        {
            if (GibKayit.BeratIndiMi(yol)) continue;
            iptal.ThrowIfCancellationRequested();
            var paket = GibIstemci.PaketKimligi(yol);
            // In query-only mode, packages with no local sent record are still asked about, which
            // lets the not-found catch below report a month that was never submitted.
            if (!GibKayit.GonderildiMi(yol) && !sadeceSorgu) continue; // GİB'e gitmemiş ve denetim modu değil
            ilerleme.Report(paket + ": GİB durumu sorgulanıyor...");
            GibDurum d;
            // Filters are tried in order: the [304]/not-found case applies only in query-only
            // mode; otherwise such an error goes to the transient check and then to the generic
            // catch, which returns Red.
            try { d = await gib.Durum(paket, iptal); }
            catch (EDefterHatasi e) when (sadeceSorgu && (e.Message.Contains("[304]")
                || e.Message.Contains("bulunamad", StringComparison.OrdinalIgnoreCase)))
            {
                return (AyGib.Red, paket + ": GİB'e gönderilmemiş. Önce bu ayı seçip gönderin; sonraki aylar ancak bu ay onaylanınca gönderilebilir.");
            }
            catch (EDefterHatasi e) when (GeciciGibHatasi(e.Message))
            {
                // Geçici GİB hatası: kalıcı red değil, sonraki turda yeniden sorulur.
                Log.Uyari(paket + ": " + e.Message + "; sonraki turda yeniden sorulacak.");
                isleniyor = true;
                continue;
            }
            catch (EDefterHatasi e)
            {
                Log.Hata(paket + ": " + e.Message);
                return (AyGib.Red, paket + ": " + e.Message);
            }
            if (d.Islendi)                     // GİB kabul etti → onaylı berat alınır
            {
                try { await gib.BeratIndir(paket, klasor, iptal); }
                catch (EDefterHatasi e) when (GeciciGibHatasi(e.Message))
                {
                    Log.Uyari(paket + ": berat indirilemedi (" + e.Message + "); sonraki turda yeniden denenecek.");
                    isleniyor = true;
                    // The success log is skipped and the receipt stays undownloaded, so the same
                    // package is queried again next round.
                    continue;
                }
                Log.Basari(paket + ": GİB onaylı berat indirildi.");
            }
            else if (d.Isleniyor) isleniyor = true; // henüz işlenmemiş, sonraki turda tekrar sorulur
            else
            {
                // Önceki ay onaylanmadan geldiği için reddedilmişse bir kez yeniden gönderilir.
                if (SiraReddi(d.Aciklama) && GibKayit.GonderildiMi(yol) && yenidenGonderilen.Add(yol))
                {
                    Log.Uyari(paket + ": GİB önceki ay onaylanmadan geldiği için reddetmişti; önceki ay hazır olduğundan yeniden gönderiliyor.");
                    ilerleme.Report(Path.GetFileName(yol) + " GİB'e yeniden gönderiliyor (sıra reddi)...");
                    // A successful resend counts as pending, and the loop moves on to the next
                    // package.
                    try { await gib.Gonder(yol, iptal); isleniyor = true; continue; }
                    catch (EDefterHatasi e2)
                    {
                        Log.Hata(paket + ": " + e2.Message);
                        return (AyGib.Red, paket + ": yeniden gönderilemedi: " + e2.Message);
                    }
                }
                var red = $"{paket}: GİB reddetti {d}";
                Log.Hata(red);
                return (AyGib.Red, red);
            }
        }
        // Example: if one package is pending and the rest are downloaded, the result is Isleniyor;
        // if every package was skipped or downloaded, it is Bitti with an empty text.
        return (isleniyor ? AyGib.Isleniyor : AyGib.Bitti, "");
    }

    /// <summary>Akış adımının sonucunu ilgili aydaki son durum etiketine işler.</summary>
    private void AdimSonucu(Sirket s, int ay, string sonuc, HTur basarili, string aciklama = "")
    {
        // Only the first character is read; a result with any other prefix leaves the month's
        // label unchanged.
        if (sonuc.StartsWith('✔'))
            AyDurumu(s, ay, basarili, aciklama + " " + sonuc);
        else if (sonuc.StartsWith('⏳'))
            AyDurumu(s, ay, HTur.Gib, sonuc.TrimStart('⏳', ' '));
        else if (sonuc.StartsWith('✖') || sonuc.StartsWith('⛔'))
            AyDurumu(s, ay, HTur.Hata, sonuc.TrimStart('✖', '⛔', ' '));
    }

    /// <summary>Berat kimliği GİB incelemesinde (işleniyor/işlendi) mi? (sorgu)</summary>
    private static async Task<bool> PaketGibdeMi(GibIstemci gib, string paket, CancellationToken iptal)
    {
        // Both pending and processed count as present; [304]/not-found means absent, and any other
        // error propagates to GibdeVarMi.
        try { var d = await gib.Durum(paket, iptal); return d.Islendi || d.Isleniyor; }
        catch (EDefterHatasi e) when (e.Message.Contains("[304]")
            || e.Message.Contains("bulunamad", StringComparison.OrdinalIgnoreCase)) { return false; }
    }

    /// <summary>
    /// Bu şirket-ay zaten GİB'e gönderilmişse tekrar imzalayıp göndermek mükerrer
    /// berat olur. Ayın parça ekleri için "KB" ve "YB" paket kimlikleri GİB'e
    /// sorulur. Bulunursa ya da GİB'e sorulamazsa o ay atlanır ve nedeni döner.
    /// </summary>
    private async Task<string?> GibdeVarMi(GibIstemci gib, Sirket s, int yil, int ay, CancellationToken iptal)
    {
        // With no parts, DefaultIfEmpty still yields one fallback suffix, so at least the KB and
        // YB ids are checked; two distinct parts give four queries.
        var parcalar = (await _garbebex.AyinParcalari(s.DonemId, yil, ay))
            .Select(p => p.ParcaEki).Distinct().DefaultIfEmpty("000000");
        foreach (var parca in parcalar)
            foreach (var tur in new[] { "KB", "YB" })
            {
                // The month is zero-padded after the year, so month 3 appears as "03" in the id.
                var paket = $"{s.Kimlik}-{yil}{ay:00}-{tur}-{parca}";
                try { if (await PaketGibdeMi(gib, paket, iptal)) return $"GİB'de bu ayın beratı zaten var ({paket}); bu bilgisayarda kaydı olmadığı için yeniden imzalanmadı ve gönderilmeyecek."; }
                catch (EDefterHatasi e) { return "GİB'e sorulamadı (" + e.Message.Split('\n')[0] + "); çift gönderim olmasın diye bu ay atlandı."; }
            }
        // Null means no package was found and the month may be signed and sent.
        return null;
    }

    /// <summary>Ayın özet değerlerini hesaplar ve Garbebex'dakinden farklı olanları Garbebex'ya yazar.</summary>
    private async Task<string> AkisLucayaYaz(Sirket s, int yil, int ay, IProgress<string> ilerleme)
    {
        var parcalar = await _garbebex.AyinParcalari(s.DonemId, yil, ay);
        // A month with no parts is an error rather than an empty success.
        if (parcalar.Count == 0)
            throw new EDefterHatasi($"{ay:00}/{yil} defteri Garbebex'da bulunamadı.", null);
        var uyarilar = new List<string>();
        var ayKlasoru = DefterIsleyici.AyKlasoru(_ayarlar.CiktiKlasoru, s, yil, ay);
        // Hesapla appends its warnings to uyarilar, and they are logged just below.
        var hesap = GarbebexYazici.Hesapla(ayKlasoru, parcalar, yil, ay, uyarilar);
        foreach (var u in uyarilar) Log.Uyari($"{s.KisaAd} {ay:00}/{yil}: {u}");
        // Yalnızca mevcut değeri farklı olanlar sırayla güncellenir
        var yazilacak = new List<GarbebexOzet>();
        // Every current value is read before any write, so an error while reading leaves the
        // stored values untouched.
        foreach (var o in hesap)
            if (await _garbebex.Ozet(s.DonemId, o.Okuma, o.Tip) != o.Deger) yazilacak.Add(o);
        if (yazilacak.Count == 0) return "✔ zaten güncel";
        foreach (var o in yazilacak)
        {
            ilerleme.Report($"{s.KisaAd} {ay:00}/{yil}: {o.Tip} Garbebex'ya yazılıyor...");
            // A failed write is rethrown with the type and source, but values written earlier in
            // the list stay written.
            try { await _garbebex.UpdateOzet(s.DonemId, o.PartNo, o.Tip, o.Deger); }
            catch (EDefterHatasi e)
            { throw new EDefterHatasi($"{o.Tip} değeri yazılamadı ({o.Kaynak}): {e.Message}", e); }
        }
        Log.Basari($"{s.KisaAd} {ay:00}/{yil}: {yazilacak.Count} değer Garbebex e-Defter veritabanına yazıldı.");
        // The ✔ prefix is what AdimSonucu and AkisRaporu treat as success.
        return $"✔ yazıldı ({yazilacak.Count})";
    }

    /// <summary>
    /// Akış sonucu penceresi: adım adım tablo + panoya kopyalama. soru=true iken
    /// "Durdur/Diğerleriyle devam et" düğmeleri gösterilir; devam seçilirse true döner.
    /// </summary>
    private bool AkisRaporu(List<AkisSatiri> satirlar, string baslik, string aciklama, bool soru)
    {
        // The using declaration disposes the dialog and its controls after ShowDialog returns.
        using var pencere = new Form
        {
            Text = baslik, StartPosition = FormStartPosition.CenterParent, Font = Font,
            ClientSize = new Size(1100, 520), MinimizeBox = false, ShowInTaskbar = false
        };
        var etiket = new Label
        {
            Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 8, 10, 0),
            Text = aciklama
        };
        var lv = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
            GridLines = true, ShowItemToolTips = true
        };
        lv.Columns.Add("Şirket", 180);
        lv.Columns.Add("Ay", 45);
        lv.Columns.Add("1. Garbebex Hazırlık", 230);
        lv.Columns.Add("2. Defter", 150);
        lv.Columns.Add("3. GİB", 190);
        lv.Columns.Add("4. Garbebex'ya Yaz", 150);
        foreach (var r in satirlar.OrderBy(x => x.S.KisaAd).ThenBy(x => x.Ay))
        {
            // Adim[0] is not shown; columns use indexes 1 to 4, so every row needs at least five
            // entries.
            var item = new ListViewItem([r.S.KisaAd, r.Ay.ToString("00"), r.Adim[1], r.Adim[2], r.Adim[3], r.Adim[4]])
            {
                ToolTipText = string.Join("\n", r.Adim.Skip(1).Where(a => a.Length > 0))
            };
            // Colour precedence: any error prefix wins over pending, and pending wins over
            // success; rows with none of these keep the default colour.
            if (r.Adim.Any(a => a.StartsWith('✖') || a.StartsWith('⛔'))) item.ForeColor = Color.Firebrick;
            else if (r.Adim.Any(a => a.StartsWith('⏳'))) item.ForeColor = Color.DarkOrange;
            else if (r.Adim.Any(a => a.StartsWith('✔'))) item.ForeColor = Color.DarkGreen;
            lv.Items.Add(item);
        }
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var kopyala = new Button { Text = "Panoya kopyala", AutoSize = true };
        // Copies tab-separated rows in the list's current order, without the header.
        kopyala.Click += (_, _) => Clipboard.SetText(string.Join(Environment.NewLine,
            lv.Items.Cast<ListViewItem>().Select(i => string.Join("\t", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(si => si.Text)))));
        if (soru)
        {
            var durdur = new Button { Text = "Durdur", DialogResult = DialogResult.Cancel, AutoSize = true };
            var devam = new Button { Text = "Diğerleriyle devam et", DialogResult = DialogResult.OK, AutoSize = true };
            alt.Controls.AddRange([durdur, devam, kopyala]);
            // AcceptButton and CancelButton map Enter and Esc to continue and stop.
            pencere.AcceptButton = devam; pencere.CancelButton = durdur;
        }
        else
        {
            var kapat = new Button { Text = "Kapat", DialogResult = DialogResult.OK, AutoSize = true };
            alt.Controls.AddRange([kapat, kopyala]);
            pencere.AcceptButton = kapat; pencere.CancelButton = kapat;
        }
        // Docked controls added later are laid out first, so adding the Fill list before the label
        // and button bar lets it take only the remaining space.
        pencere.Controls.Add(lv);
        pencere.Controls.Add(etiket);
        pencere.Controls.Add(alt);
        // Closing with the window's close box yields Cancel and thus false; without soru, Kapat
        // returns true.
        return pencere.ShowDialog(this) == DialogResult.OK;
    }
}
