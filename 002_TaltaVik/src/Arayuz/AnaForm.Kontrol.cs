/*
 * Runs the per-company, per-month check behind "Kontrol Et". It walks the stages in order (Garbebex
 * preparation, signing, GİB, writing totals back to Garbebex) and appends one entry to k.Asamalar for
 * each stage it reaches. It stops at the first stage that is pending or blocked and records that
 * stage in k.Siradaki. GarbebexKaydi and GarbebexKlasorTutarsizligi compare Garbebex's records with the output
 * folder, so a month already signed elsewhere is blocked rather than sent back to signing.
 * SiradakiniEngeller and SiraDuzelt adjust a month's row using the previous month's row.
 * GibKontrol relies on ParcaEkleri, KlasordeImzali, GarbebexGibOnayli and the stage entries that
 * KontrolSatiri fills in.
 */
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Gib;
using TaltaVik.Servis;
using System.Windows.Forms;

namespace TaltaVik.Arayuz;

public partial class AnaForm : Form
{
    /// <summary>Kontrol Et'in defter aşaması: 1. adım Garbebex hazırlık, 2. adım imza.
    /// siradaki: bir sonraki aşama etiketi (sıra kartı için). parcalar.Count == 0 → henüz aşamadı.
    /// icerikDogrula: imzadan önce Garbebex'da defter
    /// içeriği denenir (XmlDogrula; indirmez, defteri değiştirmez).</summary>
    internal static async Task KontrolSatiri(GarbebexIstemci garbebex, Ayarlar ayarlar, KSatir k, int yil,
        List<Bulgu> genel, bool lucadaDene = false, IProgress<string>? ilerleme = null,
        CancellationToken iptal = default, bool icerikDogrula = false)
    {
        var s = k.S;
        int ay = k.Ay;
        // Each part's ParcaEki is collected once (Distinct) into k.ParcaEkleri; GibKontrol later
        // builds candidate package names from these suffixes.
        var parcalar = await garbebex.AyinParcalari(s.DonemId, yil, ay);
        k.ParcaEkleri.AddRange(parcalar.Select(p => p.ParcaEki).Distinct());

        // If any part exists, the ledger is treated as already created in Garbebex, so stage 1 passes
        // without changing anything in Garbebex.
        if (parcalar.Count > 0)
        {
            k.Asamalar.Add(new("1. Garbebex Hazırlık", "✔ Garbebex'da defter oluşturulmuş", KSonuc.Gecti));
        }
        else
        {
            // The pre-check runs on a one-company list. An Engel finding with Kod "HAZIR" is
            // deliberately not treated as a block.
            var garbebexKontrol = await OnKontrol.DefterOlusturma([s], yil, ay, garbebex);
            var engel = garbebexKontrol.FirstOrDefault(x => x.Seviye == KontrolSeviye.Engel && x.Kod != "HAZIR");
            k.Uyarilar.AddRange(garbebexKontrol.Where(x => x.Seviye == KontrolSeviye.Uyari).Select(x => x.Mesaj));
            k.Bilgiler.AddRange(garbebexKontrol.Where(x => x.Seviye == KontrolSeviye.Bilgi).Select(x => x.Mesaj));
            if (engel != null) { k.Asamalar.Add(new("1. Garbebex Hazırlık", $"⛔ {engel.Mesaj}", KSonuc.Takildi)); return; }
            // Without the "Garbebex'da dene" option nothing in Garbebex is touched: stage 1 is marked
            // passed, but Siradaki points back at stage 1 and the row stops there.
            if (!lucadaDene)
            {
                k.Asamalar.Add(new("1. Garbebex Hazırlık", "○ Defter henüz oluşturulmadı; fiş kontrolü için \"Garbebex'da dene\" ile kontrol edin", KSonuc.Gecti));
                k.Siradaki = "1. Garbebex Hazırlık";
                return;
            }
            // Defteri henüz oluşturulmamış ayda: Garbebex defter oluşturmayı dener — fiş hataları burada
            // ortaya çıkar.
            try
            {
                await garbebex.DefterOlusturVeBekle(s.DonemId, yil, ay,
                    m => ilerleme?.Report($"{s.KisaAd} {ay:00}/{yil}: Garbebex fişleri kontrol ediyor... {m}"), iptal);
            }
            catch (EDefterHatasi lh)
            {
                // The progress prefix is stripped before the message is explained. The
                // explanation's "\n   → " breaks are then joined so the status stays on one line.
                var hata = OnKontrol.GarbebexHatasiniAcikla(lh.Message.Replace("Garbebex defteri oluşturuyor...", "").Trim());
                k.Asamalar.Add(new("1. Garbebex Hazırlık", $"✖ {hata.Replace("\n   → ", " → ")}", KSonuc.Takildi));
                return;
            }
            k.Asamalar.Add(new("1. Garbebex Hazırlık", "✔ Fişler hatasız; Garbebex'da defter oluşturuldu", KSonuc.Gecti));
            // Parts are re-read because the earlier list was empty. ParcaEkleri is cleared first
            // so it holds only the newly created parts.
            parcalar = await garbebex.AyinParcalari(s.DonemId, yil, ay);
            k.ParcaEkleri.Clear();
            k.ParcaEkleri.AddRange(parcalar.Select(p => p.ParcaEki).Distinct());
        }

        var cikti = DefterIsleyici.AyKlasoru(ayarlar.CiktiKlasoru, s, yil, ay);

        // Klasör durumu: dosya sayısı (17/21), imzalı yevmiye var mı, GİB onayı var mı
        var dosyalar = Directory.Exists(cikti) ? Directory.GetFiles(cikti).Select(Path.GetFileName).ToList()! : new List<string?>();
        // "Signed" means a non-"GIB-" .xml file whose name contains "-YB-". "Approved" needs at
        // least two "GIB-" zip files, so a single one is not enough.
        bool imzali = dosyalar.Any(f => f!.Contains("-YB-") && f.EndsWith(".xml") && !f.StartsWith("GIB-"));
        bool onayli = dosyalar.Count(f => f!.StartsWith("GIB-") && f.EndsWith(".zip")) >= 2;
        k.KlasordeImzali = imzali;
        if (!imzali)
        {
            (k.GarbebexImzali, k.GarbebexGibOnayli) = await GarbebexKaydi(garbebex, s, parcalar);
            // A non-null text means Garbebex shows the month as signed or approved while the folder
            // has no signed ledger. Stage 2 is blocked so the flow cannot lead the user to
            // re-sign.
            var tutarsiz = GarbebexKlasorTutarsizligi(k.GarbebexImzali, k.GarbebexGibOnayli, dosyalar.Count);
            if (tutarsiz != null) // başka bilgisayar/Garbebex ile imzalanmış → YANLIŞLIKLA YENİDEN İMZALAMA BAŞLAMASIN
            {
                k.Asamalar.Add(new("2. Defter Oluştur", $"✖ {tutarsiz}", KSonuc.Takildi));
                return;
            }
            if (dosyalar.Count > 0) // yarım kalmış işlem (kopmuş oturum vb.) → sessizce geçilmez, uyarıyla 2. adım yeniden oluşturur
                k.Uyarilar.Add($"Klasör eksik: {dosyalar.Count} dosya var, imzalı yevmiye yok (yarım kalmış işlem). 2. adım yeniden oluşturur.");
            // Only the first Engel-level general finding is reported; one is enough to block stage
            // 2.
            var engel = genel.FirstOrDefault(x => x.Seviye == KontrolSeviye.Engel);
            if (engel != null) { k.Asamalar.Add(new("2. Defter Oluştur", $"⛔ {engel.Mesaj}", KSonuc.Takildi)); return; }
            // For each part, "Y" is validated before "K", and cancellation is checked before every
            // call. With two parts this makes up to four XmlDogrula calls, and the first failure
            // ends the row, so later parts go untested.
            if (icerikDogrula)
            {
                // İçerik testi: yevmiye + kebir Garbebex'da üretilir (indirilmez, defter değişmez).
                // Bulunan içerik hataları imzalamadan önce raporlanır.
                foreach (var parca in parcalar)
                    foreach (var tip in new[] { "Y", "K" })
                    {
                        iptal.ThrowIfCancellationRequested();
                        try
                        {
                            await garbebex.XmlDogrula(s, s.DonemId, parca.PartNo, tip,
                                m => ilerleme?.Report($"{s.KisaAd} {ay:00}/{yil}: {(tip == "Y" ? "yevmiye" : "kebir")} Garbebex'da doğrulanıyor... {m}"),
                                iptal);
                        }
                        catch (EDefterHatasi h)
                        {
                            k.Asamalar.Add(new("2. Defter Oluştur", $"✖ {(tip == "Y" ? "Yevmiye" : "Kebir")}: {OnKontrol.HataOzeti(h.Message)}", KSonuc.Takildi));
                            return; // ilk bulunan hatada dur
                        }
                    }
                k.Asamalar.Add(new("2. Defter Oluştur", "○ Henüz imzalanmadı (defter içeriği Garbebex'da doğrulandı, hata yok)", KSonuc.Gecti));
            }
            else
            {
                k.Asamalar.Add(new("2. Defter Oluştur", "○ Henüz imzalanmadı", KSonuc.Gecti));
            }
            // A row that reaches this point always stops at signing, whether or not the content
            // was validated.
            k.Siradaki = "2. Defter Oluştur";
            return;
        }
        // A count of 17 or 21 shows no note; any other count, say 19, adds "beklenen 17/21", but
        // the stage still passes.
        k.Asamalar.Add(new("2. Defter Oluştur", $"✔ İmzalı ({dosyalar.Count} dosya{(dosyalar.Count == 17 || dosyalar.Count == 21 ? "" : ", beklenen 17/21")})", KSonuc.Gecti));

        if (!onayli)
        {
            // The folder is known to exist here because a signed file was found in it. Only zips
            // that are not "GIB-" files and whose path lacks "-DR-" are counted, and only if
            // GibKayit.GonderildiMi reports them as sent.
            var gonderilmis = Directory.GetFiles(cikti, "*.zip")
                .Where(f => !Path.GetFileName(f).StartsWith("GIB-") && !f.Contains("-DR-"))
                .Where(GibKayit.GonderildiMi).ToList();
            // At least one sent package means the month is waiting for approval; otherwise the
            // next step is sending.
            if (gonderilmis.Count > 0)
            {
                k.Asamalar.Add(new("3. GİB", "⏳ GİB'e gönderildi, onay bekleniyor", KSonuc.Gecti));
                k.Siradaki = "3. GİB (onay bekleniyor)";
            }
            else
            {
                k.Asamalar.Add(new("3. GİB", "○ GİB'e henüz gönderilmedi", KSonuc.Gecti));
                k.Siradaki = "3. GİB'e Gönder";
            }
            return;
        }

        k.Asamalar.Add(new("3. GİB", "✔ GİB onaylı beratlar indirilmiş", KSonuc.Gecti));
        try
        {
            var eksikOlan = new List<string>();
            // Values are computed from the folder and the parts. Items Hesapla reports as missing
            // go into eksikOlan and become warnings.
            var degerler = GarbebexYazici.Hesapla(cikti, parcalar, yil, ay, eksikOlan);
            k.Uyarilar.AddRange(eksikOlan);
            int farkli = 0;
            // One Garbebex Ozet call is made per value, compared by plain string equality. For
            // example, 3 of 8 differing values produce "3/8" and point the row at writing.
            foreach (var d in degerler)
            {
                var garbebexDeger = await garbebex.Ozet(s.DonemId, d.Okuma, d.Tip);
                if (garbebexDeger != d.Deger) farkli++;
            }
            if (farkli == 0)
            {
                k.Asamalar.Add(new("4. Garbebex'ya Yaz", "✔ Garbebex kaydı güncel", KSonuc.Gecti));
                return;
            }
            k.Asamalar.Add(new("4. Garbebex'ya Yaz", $"○ Garbebex'ya yazılacak {farkli}/{degerler.Count} değer var", KSonuc.Gecti));
            k.Siradaki = "4. Garbebex e-Defter'e Yaz";
        }
        catch (EDefterHatasi h)
        {
            k.Asamalar.Add(new("4. Garbebex'ya Yaz", $"⛔ {h.Message}", KSonuc.Takildi));
        }
    }

    /// <summary>Garbebex'daki kayıtlara göre ayın imzalanıp imzalanmadığı ve GİB onaylı olup olmadığı.</summary>
    internal static async Task<(bool Imzali, bool GibOnayli)> GarbebexKaydi(
        GarbebexIstemci garbebex, Sirket s, List<DefterNo> parcalar)
    {
        // For each part, a non-blank "KG" or "YG" summary sets gib. Once gib is true it stays
        // true, so the "KB"/"YB" lookups are skipped for every later part.
        bool imza = false, gib = false;
        foreach (var p in parcalar)
        {
            foreach (var tip in new[] { "KG", "YG" })
                if (!string.IsNullOrWhiteSpace(await garbebex.Ozet(s.DonemId, p.PartNo, tip))) gib = true;
            if (!gib)
                foreach (var tip in new[] { "KB", "YB" })
                    if (!string.IsNullOrWhiteSpace(await garbebex.Ozet(s.DonemId, p.PartNo, tip))) imza = true;
        }
        // An approved month also counts as signed. For example, a part with only a KB summary
        // gives (true, false), while any YG summary gives (true, true).
        return (imza || gib, gib);
    }

    /// <summary>Garbebex imzalanmış gösteriyor ama klasör yoksa: GİB onayı varsa uyarı (yeniden imzalama
    /// berat tutmaz → kullanıcıyı 2. adıma yönelten akış zincirinden engellenmeli), onaysızsa
    /// GİB'de olmadığı doğrulanana dek uyarı. Tutarsızlık yoksa null.</summary>
    internal static string? GarbebexKlasorTutarsizligi(bool garbebexImzali, bool garbebexGib, int klasordekiDosya)
    {
        // The wording distinguishes an incomplete folder (some files present) from a missing or
        // empty one.
        string klasor = klasordekiDosya > 0
            ? $"klasörde imzalı defter yok ({klasordekiDosya} dosya, eksik)"
            : "imzalı defter klasörü yok";
        // The approved case is tested first, so its stronger message wins when both flags are
        // true.
        if (garbebexGib)
            return "Garbebex'da bu ay imzalanmış ve GİB onaylı görünüyor ama " + klasor +
                   ". Dosyalar başka bir bilgisayarda ya da klasörde olabilir; GİB'e gönderilmiş defter " +
                   "yeniden imzalanmamalı (berat tutmaz). Dosyaları bulup bu klasöre koyun.";
        if (garbebexImzali)
            return "Garbebex'da bu ay imzalanmış görünüyor (berat imzası kayıtlı) ama " + klasor +
                   ". Başka bir bilgisayarda ya da Garbebex'nın kendi programıyla imzalanmış olabilir. " +
                   "GİB'de olmadığı doğrulanmadan yeniden imzalamayın (Kontrol Et'te \"GİB'de var mı " +
                   "sorgula\" ile kontrol edin).";
        return null;
    }

    /// <summary>Önceki ay geçmediyse bu aya sıra uyarısı ekler. Bu ayın Garbebex hazırlık, sıra ya da
    /// kontrol aşamasında takılma varsa true döner.</summary>
    internal static bool SiradakiniEngeller(KSatir k, KSatir? onceki)
    {
        // The order warning is skipped when a "Sıra" stage already exists, which avoids repeating
        // it. The warning does not affect the return value.
        if (onceki != null && !onceki.Gecti)
        {
            if (!k.Asamalar.Any(a => a.Ad == "Sıra"))
                k.Uyarilar.Add($"{onceki.Ay:00}. ay düzeltilmeden bu ay GİB'e gönderilemez (aylar sırayla gönderilir).");
        }
        // Only blocks in "1. Garbebex Hazırlık", "Sıra" or "Kontrol" count; a block in stages 2–4
        // returns false.
        return k.Asamalar.Any(a => a.Sonuc == KSonuc.Takildi && (a.Ad == "1. Garbebex Hazırlık" || a.Ad == "Sıra" || a.Ad == "Kontrol"));
    }

    /// <summary>Önceki ay geçti ama henüz oluşturulmadıysa, bu ayın "oluşturulmalı" takılmasını
    /// önceki aydan sonra yapılacak adıma çevirir.</summary>
    internal static void SiraDuzelt(KSatir? onceki, KSatir k)
    {
        // This only acts when the previous month passed but its next step is still stage 1 (not
        // yet created) and this month has not passed.
        if (onceki == null || !onceki.Gecti || !onceki.Siradaki.StartsWith("1.") || k.Gecti) return;
        // Only the first blocked stage is examined. It is replaced only if its text contains
        // "oluşturulmalı", and it is then always renamed "1. Garbebex Hazırlık" and marked passed.
        var i = k.Asamalar.FindIndex(a => a.Sonuc == KSonuc.Takildi);
        if (i < 0 || !k.Asamalar[i].Durum.Contains("oluşturulmalı")) return;
        k.Asamalar[i] = new("1. Garbebex Hazırlık", $"○ {onceki.Ay:00}. ay oluşturulduktan sonra oluşturulabilir", KSonuc.Gecti);
        // Warnings starting "Önceki ayın" are dropped because the replaced stage now states the
        // dependency itself.
        k.Uyarilar.RemoveAll(u => u.StartsWith("Önceki ayın"));
        k.Siradaki = "1. Garbebex Hazırlık (önceki aydan sonra)";
    }

    /// <summary>"Kontrol Et" yanında açılan küçük alan: Garbebex fiş kontrolü + GİB paket sorgusu.
    /// Vazgeç ile hiçbiri çalışmaz.</summary>
    private (bool LucadaDene, bool GibSorgula, bool IcerikDogrula)? KontrolSecenekleri()
    {
        // The checkbox states are read before the form is disposed. Any result other than OK,
        // including closing the window, gives null.
        using var f = SecenekFormu(Font, out var garbebex, out var gib, out var icerik);
        return f.ShowDialog(this) == DialogResult.OK ? (garbebex.Checked, gib.Checked, icerik.Checked) : null;
    }

    /// <summary>Kontrol Et seçenek formu.</summary>
    internal static Form SecenekFormu(Font font, out CheckBox garbebex, out CheckBox gib, out CheckBox icerik)
    {
        // A fixed dialog border combined with GrowAndShrink auto-size makes the window fit its
        // contents exactly.
        var f = new Form
        {
            Text = "Kontrol Et", StartPosition = FormStartPosition.CenterParent, Font = font,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new(14)
        };
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
        // All three options start checked, so accepting the dialog unchanged runs every optional
        // step.
        garbebex = new CheckBox { Text = "Fiş hatalarını Garbebex'da dene", AutoSize = true, Checked = true, Font = new(font, System.Drawing.FontStyle.Bold) };
        var garbebexNot = new Label
        {
            AutoSize = true, MaximumSize = new(560, 0), Margin = new(22, 0, 0, 10),
            Text = "Belge türü / evrak no / tarih eksik, birden fazla belge vb. hataları Garbebex yalnızca " +
                   "defter oluştururken bildirir. Defteri henüz oluşturulmamış aylarda oluşturma denenir: " +
                   "hatalı fişi olan şirkette hiçbir şey oluşmaz ve dönem kilitlenmez; hatasız şirkette " +
                   "defter oluşur (1. adım yapılmış olur). İşaretsizse Garbebex'da hiçbir şey değişmez."
        };
        gib = new CheckBox { Text = "GİB'de var mı sorgula (her ay için berat)", AutoSize = true, Checked = true, Font = new(font, System.Drawing.FontStyle.Bold) };
        var gibNot = new Label
        {
            AutoSize = true, MaximumSize = new(560, 0), Margin = new(22, 0, 0, 10),
            Text = "Her şirket-ay için GİB'e \"bu ayın KB/YB beratı var mı, onaylı mı\" diye sorulur " +
                   "(Garbebex'nın kendi programıyla gönderilenler de görünür). Yalnızca sorgudur, hiçbir şey " +
                   "gönderilmez. GİB imzalı istek istediği için kart PIN'i bir kez sorulur."
        };
        var dugmeler = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new(0, 6, 0, 0) };
        var iptal = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, AutoSize = true };
        var tamam = new Button { Text = "Kontrol Et", DialogResult = DialogResult.OK, AutoSize = true };
        // The panel flows right to left, so Vazgeç, added first, ends up rightmost.
        dugmeler.Controls.AddRange(new Control[] { iptal, tamam });
        icerik = new CheckBox { Text = "Defter içeriğini Garbebex'da doğrula (imzalanmamış aylar)", AutoSize = true, Checked = true, Font = new(font, System.Drawing.FontStyle.Bold) };
        var icerikNot = new Label
        {
            AutoSize = true, MaximumSize = new(560, 0), Margin = new(22, 0, 0, 10),
            Text = "Garbebex'ya yevmiye ve kebir XML'i ürettirilir (indirilmez, defter değişmez). Tek satırlı " +
                   "fiş, borç-alacak eşitsizliği gibi hatalar imzalamadan önce fiş no ve tarihiyle " +
                   "raporlanır. Ay başına yaklaşık 15–20 sn sürer."
        };
        // Display order is set here, not by creation order: Garbebex option, content option, GİB
        // option, then the buttons.
        p.Controls.AddRange(new Control[] { garbebex, garbebexNot, icerik, icerikNot, gib, gibNot, dugmeler });
        f.Controls.Add(p);
        // Enter triggers the OK button and Esc triggers Vazgeç.
        f.AcceptButton = tamam;
        f.CancelButton = iptal;
        return f;
    }

    /// <summary>Ayın paketlerini GİB'den sorgular; sonuç GİB satırı olarak eklenir.</summary>
    internal static async Task GibKontrol(GibIstemci gib, Ayarlar ayarlar, KSatir k, int yil, CancellationToken iptal)
    {
        var klasor = DefterIsleyici.AyKlasoru(ayarlar.CiktiKlasoru, k.S, yil, k.Ay);
        // Candidates are the month's zip names without extension, excluding "GIB-" files and
        // keeping only "-KB-"/"-YB-" names, sorted.
        var paketler = Directory.Exists(klasor)
            ? Directory.GetFiles(klasor, "*.zip").Select(f => Path.GetFileNameWithoutExtension(f)!)
                .Where(n => !n.StartsWith("GIB-") && (n.Contains("-KB-") || n.Contains("-YB-")))
                .OrderBy(n => n).ToList()
            : new List<string>();
        // Klasörde paket yoksa parça ekindeki olası adlarla sorulur.
        var parcalar = k.ParcaEkleri.Count > 0 ? k.ParcaEkleri : new List<string> { "000000" };
        // Without local packages, a KB and a YB name are built from Kimlik, year, two-digit month
        // and each part suffix; two suffixes give four names. With no suffixes, "000000" is used.
        var adaylar = paketler.Count > 0 ? paketler : parcalar.SelectMany(e => new[] { $"{k.S.Kimlik}-{yil}{k.Ay:00}-KB-{e}", $"{k.S.Kimlik}-{yil}{k.Ay:00}-YB-{e}" }).ToList();
        var sonuclar = new List<(string Paket, GibDurum? Durum, string? Hata)>();
        foreach (var p in adaylar)
        {
            // The 304 filter is checked before the 305 filter. Both turn the error into a
            // synthetic status, while any other error keeps its message with a null status.
            try { sonuclar.Add((p, await gib.Durum(p, iptal), null)); }
            catch (EDefterHatasi h) when (h.Message.Contains("[304]") || h.Message.Contains("bulunamad", StringComparison.OrdinalIgnoreCase))
                { sonuclar.Add((p, new(304, "paket bulunamadı", null), null)); }
            catch (EDefterHatasi h) when (h.Message.Contains("[305]") || h.Message.Contains("yetki", StringComparison.OrdinalIgnoreCase))
                { sonuclar.Add((p, new(305, "sorgu yetkisi yok (paket başka bir imzayla gönderilmiş)", null), null)); }
            catch (EDefterHatasi h) { sonuclar.Add((p, null, h.Message)); }
        }
        // The month counts as sent if stage 3 shows ✔ or ⏳, any candidate zip is recorded as sent,
        // or Garbebex shows it as approved.
        var gonderilmis = k.Asamalar.Any(a => a.Ad == "3. GİB" && (a.Durum.StartsWith('✔') || a.Durum.StartsWith('⏳')))
            || adaylar.Any(p => GibKayit.GonderildiMi(Path.Combine(klasor, p + ".zip")))
            || k.GarbebexGibOnayli;
        // GibYorumla turns the per-package results and the sent flag into one GİB stage entry and
        // an optional explanatory note.
        var (gibSatir, yorum) = GibYorumla(sonuclar, gonderilmis);
        // Garbebex onaylı gösteriyor ama GİB'de paket yoksa satırda açık ifade eklenir.
        if (k.GarbebexGibOnayli && gibSatir.Sonuc == KSonuc.Takildi && gibSatir.Durum.Contains("GİB'de yok"))
            gibSatir = gibSatir with { Durum = gibSatir.Durum + " — Garbebex bu ayı GİB onaylı gösteriyor ama GİB'de paket yok" };
        // GİB onaylı ama imzalı defter klasörde yoksa: yasal saklama için dosyalar bu bilgisayara alınmalı.
        if (gibSatir.Durum.StartsWith('✔') && !k.KlasordeImzali
            && k.Asamalar.All(a => a.Sonuc != KSonuc.Takildi)
            && k.Asamalar.Any(a => a.Ad == "1. Garbebex Hazırlık" && a.Durum.StartsWith('✔')))
            k.Asamalar.Add(new("Klasör", "✖ GİB'de onaylı berat var ama imzalı defter dosyaları bu bilgisayarın klasöründe yok. Yasal saklama için imzalı defter gerekir; dosyaları gönderildiği bilgisayardan bu klasöre alın. Yeniden imzalamayın.", KSonuc.Takildi));
        // The GİB entry is appended after the possible "Klasör" entry, so it is always last. The
        // note is added only when GibYorumla returned one.
        k.Asamalar.Add(gibSatir);
        if (yorum != null) k.Bilgiler.Add(yorum);
    }
}
