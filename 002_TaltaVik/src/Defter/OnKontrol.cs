/*
 * Runs the checks before each step of an e-ledger workflow and returns them as Bulgu records with
 * a severity, keyed by company id, package path or "*". DefterOlusturma and Hazirlama loop over
 * companies. They combine the period checks, built on Tarih, AyDonemde and OncekiAyDonemde, with
 * queries to GarbebexIstemci, and Hazirlama also inspects the company's month folder through
 * GibKayit. Gonderim opens zip packages and checks their KB/YB partners. HataOzeti and
 * GarbebexHatasiniAcikla rewrite raw Garbebex messages into per-voucher summaries with a suggested
 * action. TestImzaci makes a throwaway key and self-signed certificate and signs precomputed
 * digests.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using TaltaVik.Core;
using TaltaVik.Gib;
using TaltaVik.Servis;
using static TaltaVik.Defter.KontrolSeviye;

namespace TaltaVik.Defter;

/// <summary>Bir seçili şirket ya da paket için bir sorun.</summary>
/// <param name="Anahtar">İşaret/seçim anahtarı: defter için şirket kimliği, paket için dosya yolu; <c>*</c> ise tüm şirketlere ortak.</param>
/// <param name="Konu">Şirket kısa adı / dosya adı.</param>
/// <param name="Kod">Durum kodu (varsa).</param>
public sealed record Bulgu(string Anahtar, string Konu, KontrolSeviye Seviye, string Mesaj, string? Kod = null);

/// <summary>Adım öncesi kontroller.</summary>
public static class OnKontrol
{
    /// <summary>
    /// TryParseExact tries these formats with the invariant culture, so both zero-padded and
    /// unpadded day and month forms are accepted, with dot, slash or ISO separators.
    /// </summary>
    private static readonly string[] TarihBicimleri =
        ["dd/MM/yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "d/M/yyyy", "d.M.yyyy"];

    /// <summary>
    /// Returns null for null, blank or unparseable text, so callers treat a missing or malformed
    /// period bound as open-ended rather than failing.
    /// </summary>
    private static DateTime? Tarih(string? t) =>
        DateTime.TryParseExact(t?.Trim(), TarihBicimleri, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Keys the finding by the company's Kimlik and uses KisaAd as the subject, so a finding can be
    /// mapped back to the selected company.
    /// </summary>
    private static Bulgu SirketBulgusu(TaltaVik.Servis.Sirket s, KontrolSeviye v, string m, string? kod = null) => new(s.Kimlik, s.KisaAd, v, m, kod);

    /// <summary>Çıktı klasörü kontrolü: yazılabilirlik, disk.</summary>
    public static List<Bulgu> Klasor(string cikti)
    {
        var bulgular = new List<Bulgu>();
        // Any exception from creating the folder, the probe write and delete, or the drive query
        // becomes one Engel finding; on success there is at most one Uyari, for low space.
        try
        {
            Directory.CreateDirectory(cikti);
            // A random Guid name keeps the probe from colliding with real output files or with
            // another probe running at the same time.
            var test = Path.Combine(cikti, ".yazma-testi-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(test, "");
            File.Delete(test);
            // Free space is read for the drive that holds the full path's root. The limit is 200 ×
            // 1024 × 1024 bytes, and the message shows whole MB by integer division, so
            // 150,000,000 bytes prints 143 MB.
            var bosluk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(cikti))!).AvailableFreeSpace;
            if (bosluk < 200L * 1024 * 1024)
                bulgular.Add(new Bulgu("*", "Çıktı klasörü", Uyari, $"Diskte az yer kaldı ({bosluk / 1024 / 1024} MB)."));
        }
        catch (Exception ex)
        {
            bulgular.Add(new Bulgu("*", "Çıktı klasörü", Engel,
                $"'{cikti}' klasörüne yazılamıyor: {ex.Message}"));
        }
        return bulgular;
    }

    /// <summary>Ay, şirketin mali dönemiyle örtüşüyor mu?</summary>
    public static bool AyDonemde(TaltaVik.Servis.Sirket s, int yil, int ay)
    {
        // The month overlaps the period when its last day is on or after the start and its first
        // day is on or before the end; a null bound leaves that side open. A period starting
        // mid-month therefore still includes that month.
        var ayBas = new DateTime(yil, ay, 1);
        // Adding one month and then subtracting one day gives the true last day for 28- to 31-day
        // months, including February in leap years.
        var ayBit = ayBas.AddMonths(1).AddDays(-1);
        var basl = Tarih(s.DonemBas);
        var bitis = Tarih(s.DonemBit);
        return (basl == null || ayBit >= basl)
               && (bitis == null || ayBas <= bitis);
    }

    /// <summary>
    /// The two checks are independent, so one company can get both an Engel for being outside the
    /// period and an Uyari for an unfinished month. The caller's step-specific sentence is appended
    /// to the warning.
    /// </summary>
    private static void DonemKontrol(TaltaVik.Servis.Sirket s, int yil, int ay, List<Bulgu> l, string bitmemisUyarisi)
    {
        var ayBit = new DateTime(yil, ay, 1).AddMonths(1).AddDays(-1);
        if (!AyDonemde(s, yil, ay))
            l.Add(SirketBulgusu(s, KontrolSeviye.Engel, $"{ay:00}/{yil}, şirketin mali dönemi ({s.DonemBas} - {s.DonemBit}) dışında."));
        // Today equal to the month's last day still counts as unfinished, because the month only
        // ends after that day.
        if (DateTime.Today <= ayBit)
            l.Add(SirketBulgusu(s, KontrolSeviye.Uyari, $"{ay:00}/{yil} ayı henüz bitmedi. {bitmemisUyarisi}"));
    }

    /// <summary>Önceki ayı (oYil/oAy) verir; bu ay şirketin mali dönemi içindeyse true.</summary>
    private static bool OncekiAyDonemde(TaltaVik.Servis.Sirket s, int yil, int ay, out int oYil, out int oAy)
    {
        // AddMonths(-1) on the first of January gives December of the year before, so oYil can
        // differ from yil.
        var onceki = new DateTime(yil, ay, 1).AddMonths(-1);
        (oYil, oAy) = (onceki.Year, onceki.Month);
        var basl = Tarih(s.DonemBas);
        // Compares against the first of the start month, so a mid-month start counts. With a start
        // in March, a query for April checks March and returns true; a query for March checks
        // February and returns false.
        return basl == null || onceki >= new DateTime(basl.Value.Year, basl.Value.Month, 1);
    }

    /// <summary>1. adım öncesi kontrol.</summary>
    public static async Task<List<Bulgu>> DefterOlusturma(IEnumerable<TaltaVik.Servis.Sirket> sirketler, int yil, int ay,
        GarbebexIstemci garbebex, IProgress<string>? ilerleme = null, CancellationToken iptal = default)
    {
        // Findings from every company go into one list. Cancellation and any exception other than
        // EDefterHatasi are not caught and stop the whole loop.
        var l = new List<Bulgu>();
        var ayBas = new DateTime(yil, ay, 1);
        var ayBit = ayBas.AddMonths(1).AddDays(-1);

        foreach (var s in sirketler)
        {
            // Cancellation is checked per company, before any Garbebex call for it.
            iptal.ThrowIfCancellationRequested();
            ilerleme?.Report(s.KisaAd + ": ön kontrol...");
            DonemKontrol(s, yil, ay, l, "Defter oluşturmak fişleri numaralar ve dönemi kilitler; ay sonundan sonra yapılması önerilir.");

            try
            {
                // Bu ay zaten oluşturulmuş mu?
                var partlar = await garbebex.AyinParcalari(s.DonemId, yil, ay);
                // A part whose EnvanterDefteri is null is treated as proof that the month already
                // exists. The "HAZIR" code lets callers tell this block apart from real errors.
                if (partlar.Any(d => d.EnvanterDefteri == null))
                    l.Add(SirketBulgusu(s, KontrolSeviye.Engel, $"{ay:00}/{yil} defteri Garbebex'da zaten oluşturulmuş; doğrudan 2. adım yapılabilir.", "HAZIR"));
                else
                {
                    // Önceki ayın defteri oluşturulmamışsa uyar (şirket e-deftere bu ay geçtiyse engel değil).
                    if (OncekiAyDonemde(s, yil, ay, out var oy, out var oa) && (oy != yil || oa != ay)
                        && (await garbebex.AyinParcalari(s.DonemId, oy, oa)).Count == 0)
                        l.Add(SirketBulgusu(s, KontrolSeviye.Uyari, $"Önceki ayın ({oa:00}/{oy}) defteri Garbebex'da oluşturulmamış. " +
                            $"e-Defter aylar sırayla oluşturulmalıdır (şirket e-deftere bu ay geçtiyse bu uyarıyı geçebilirsiniz)."));

                    // Each of the three values below can add its own finding, so one company may
                    // get several warnings from one call.
                    try
                    {
                        // The summary covers the month's first to last day; the first tuple
                        // element is not used.
                        var (_, fisSayisi, ilkGunNumarasiz, garbebexMesaji) = await garbebex.SonPartBilgi(s.DonemId, ayBas, ayBit);
                        if (fisSayisi == 0) l.Add(SirketBulgusu(s, KontrolSeviye.Uyari, $"Bu ay için Garbebex'da fiş görünmüyor; boş defter oluşacak."));
                        if (ilkGunNumarasiz > 0) l.Add(SirketBulgusu(s, KontrolSeviye.Uyari, $"Ayın ilk gününde numaralandırılmamış {ilkGunNumarasiz} fiş var."));
                        // SorunluMesajMi decides the level: a message matching a problem keyword
                        // is an Uyari, any other message is only Bilgi.
                        if (!string.IsNullOrWhiteSpace(garbebexMesaji)) l.Add(SirketBulgusu(s, SorunluMesajMi(garbebexMesaji) ? KontrolSeviye.Uyari : KontrolSeviye.Bilgi, "Garbebex: " + garbebexMesaji.Trim()));
                    }
                    catch (TaltaVik.Core.EDefterHatasi hata) when (hata.Message.Contains("başlatılabilir"))
                    {
                        // Önceki ay henüz oluşturulmamış; Garbebex'nın mesajındaki tarihten önerilen ay çıkarılır.
                        var mAy = Regex.Match(hata.Message, @"(\d{2})/(\d{2})/(\d{4}) tarihinde başlatılabilir");
                        // Groups 2 and 3 are the month and year of the dd/MM/yyyy date in the
                        // message, giving "Önce MM/yyyy defteri oluşturulmalı". If the pattern is
                        // absent, a generic sentence is used instead.
                        var oneri = mAy.Success ? $"Önce {mAy.Groups[2].Value}/{mAy.Groups[3].Value} defteri oluşturulmalı" : "Önceki ay(lar) önce oluşturulmalı";
                        // The fixed error-code suffix is removed so the quoted message is shorter.
                        // Messages without "başlatılabilir" skip this handler and reach the next
                        // catch as a mere Uyari.
                        l.Add(SirketBulgusu(s, KontrolSeviye.Engel, oneri + " (Garbebex: " + hata.Message.Replace(" (Garbebex hata kodu: 900)", "") + ")"));
                    }
                    catch (EDefterHatasi ex)
                    {
                        // When the voucher summary fails, only a warning is added, but a failure
                        // of AyinParcalari itself lands in the outer catch as an Engel.
                        l.Add(SirketBulgusu(s, KontrolSeviye.Uyari, "Garbebex fiş sayısı bilgisini vermedi (" + ex.Message + "); fiş kontrolü defter oluşturulurken Garbebex tarafından yapılacak."));
                    }
                }
            }
            catch (EDefterHatasi ex)
            {
                l.Add(SirketBulgusu(s, KontrolSeviye.Engel, "Garbebex'dan bilgi alınamadı: " + ex.Message));
            }
        }
        return l;
    }

    /// <summary>1,5 / 2. adım öncesi kontrolü.</summary>
    public static async Task<List<Bulgu>> Hazirlama(IEnumerable<TaltaVik.Servis.Sirket> sirketler, int yil, int ay,
        GarbebexIstemci garbebex, TaltaVik.Core.Ayarlar ayarlar, IProgress<string>? ilerleme = null, CancellationToken iptal = default)
    {
        // The list starts with the folder findings, so an unwritable output folder shows a
        // "*"-keyed Engel ahead of the per-company findings.
        var l = Klasor(ayarlar.CiktiKlasoru);

        foreach (var s in sirketler)
        {
            iptal.ThrowIfCancellationRequested();
            ilerleme?.Report(s.KisaAd + ": ön kontrol...");
            DonemKontrol(s, yil, ay, l, "Ay bitmeden imzalanan defter sonradan değiştirilemez.");

            var klasor = DefterIsleyici.AyKlasoru(ayarlar.CiktiKlasoru, s, yil, ay);
            if (Directory.Exists(klasor))
            {
                // Runs before the file scans below, so the GIB-* and GonderildiMi checks see the
                // folder as this call leaves it.
                GibKayit.EskiIsaretleriTasi(klasor);
                var onayli = Directory.GetFiles(klasor, "GIB-*").Any();      // yeni düzen: GIB-KB-*/GIB-YB-*
                // Counts zips that are not GIB- files, do not contain "-DR-", and that GibKayit
                // reports as sent.
                var gonderimde = Directory.GetFiles(klasor, "*.zip")
                    .Where(f => !Path.GetFileName(f).StartsWith("GIB-")
                        && !f.Contains("-DR-")
                        && GibKayit.GonderildiMi(f)).ToList();
                if (onayli)
                {
                    l.Add(SirketBulgusu(s, KontrolSeviye.Engel, "Bu ayın beratları GİB'den alınmış (GIB-KB/GIB-YB dosyaları var). Onaylanmış defter yeniden imzalanmaz.", "HAZIR"));
                    // Skips every remaining check for this company, including the Garbebex query,
                    // once receipts are present.
                    continue;
                }
                if (gonderimde.Count > 0)
                {
                    l.Add(SirketBulgusu(s, KontrolSeviye.Engel, "Bu ayın beratları GİB'e gönderilmiş, onay bekleniyor. Yeniden imzalanmaz; 3. adım onayı bekleyip beratı indirir.", "HAZIR"));
                    continue;
                }
                // XML files left from an earlier run are only reported as Bilgi and do not block
                // the step.
                if (Directory.GetFiles(klasor, "*.xml").Length > 0)
                    l.Add(SirketBulgusu(s, KontrolSeviye.Bilgi, "Klasörde önceden hazırlanmış dosyalar var; yeniden imzalanacak, eskileri yedeklenecek."));
            }

            // Önceki ayın klasörü varsa ama GİB beratı yoksa uyar.
            if (OncekiAyDonemde(s, yil, ay, out var oy, out var oa) && (oy != yil || oa != ay))
            {
                // Warns only when the earlier month's folder exists but holds no GIB- files; if
                // there is no folder at all, nothing is reported.
                var oncekiKlasor = DefterIsleyici.AyKlasoru(ayarlar.CiktiKlasoru, s, oy, oa);
                if (Directory.Exists(oncekiKlasor) && !Directory.GetFiles(oncekiKlasor, "GIB-*").Any())
                    l.Add(SirketBulgusu(s, KontrolSeviye.Uyari, $"Önceki ayın ({oa:00}/{oy}) GİB beratı bu bilgisayarda görünmüyor; gönderildiğinden emin olun."));
            }

            try
            {
                var partlar = await garbebex.AyinParcalari(s.DonemId, yil, ay);
                // This is the inverse of DefterOlusturma: here the lack of a part with a null
                // EnvanterDefteri blocks the step, and an empty part list blocks too.
                if (!partlar.Any(d => d.EnvanterDefteri == null))
                    l.Add(SirketBulgusu(s, KontrolSeviye.Engel, $"{ay:00}/{yil} defteri Garbebex'da oluşturulmamış. Önce 'Garbebex'da Defter Oluştur'a basın."));
            }
            catch (EDefterHatasi ex)
            {
                l.Add(SirketBulgusu(s, KontrolSeviye.Engel, "Garbebex'dan defter listesi alınamadı: " + ex.Message));
            }
        }
        return l;
    }

    /// <summary>3. adım öncesi kontrol.</summary>
    public static List<Bulgu> Gonderim(IEnumerable<string> paketler)
    {
        var l = new List<Bulgu>();
        // The list is built once so that the pair check below can search the whole batch, not only
        // the packages already visited.
        var liste = paketler.ToList();

        foreach (var p in liste)
        {
            var ad = Path.GetFileName(p);
            try
            {
                // An archive with no entries, or with any zero-length entry, is blocked.
                using var arsiv = ZipFile.OpenRead(p);
                if (arsiv.Entries.Count == 0)
                    l.Add(new Bulgu(p, ad, Engel, "Paket boş."));
                else if (arsiv.Entries.Any(e => e.Length == 0))
                    l.Add(new Bulgu(p, ad, Engel, "Paketin içinde boş dosya var."));
            }
            catch (Exception ex)
            {
                l.Add(new Bulgu(p, ad, Engel, "Paket açılamıyor: " + ex.Message));
                // An unreadable package skips the pair check, so it gets exactly one finding.
                continue;
            }

            // Swaps the marker to find the partner, for example "X-KB-01.zip" becomes
            // "X-YB-01.zip". A name holding both markers is handled as KB, and names with neither
            // marker have no partner.
            var es = ad.Contains("-KB-") ? ad.Replace("-KB-", "-YB-")
                : ad.Contains("-YB-") ? ad.Replace("-YB-", "-KB-") : null;
            if (es != null)
            {
                // KB/YB eşi klasörde var mı; bu gönderimde ya da daha önce gönderilmiş mi?
                var esYol = Path.Combine(Path.GetDirectoryName(p)!, es);
                // The partner must sit in the same directory. If it exists but is neither in this
                // batch (paths compared ignoring case) nor recorded as sent, a warning is added.
                if (!File.Exists(esYol))
                    l.Add(new Bulgu(p, ad, Uyari, "Eşi olan " + es + " klasörde yok."));
                else if (!liste.Contains(esYol, StringComparer.OrdinalIgnoreCase) && !GibKayit.GonderildiMi(esYol))
                    l.Add(new Bulgu(p, ad, Uyari, "Eşi olan " + es + " bu gönderimde yok ve daha önce de gönderilmemiş."));
            }
        }
        return l;
    }

    /// <summary>
    /// Garbebex'nın mesajı bir sorun mu bildiriyor, yoksa yalnızca bilgi mi?
    /// </summary>
    private static bool SorunluMesajMi(string m) =>
        Regex.IsMatch(m, "hata|hatalı|girilmeli|eksik|uyumsuz|bulunamad|numaras[ıi]z|kontrol ed", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Garbebex'nın ham hata mesajını işletmeci için okunabilir hâle getirir: hatalar fiş başına toplanır
    /// ve bilinen nedenler sade bir açıklamaya dönüştürülür.
    /// </summary>
    public static string HataOzeti(string mesaj)
    {
        // Carriage returns are removed so that Windows and Unix line endings produce the same
        // matches and whitespace collapsing.
        var satir = mesaj.Replace("\r", "");

        var gruplar = new Dictionary<string, List<string>>();
        // Matches blocks of the form "n: reason (Fiş No: x Fiş Tarihi: y)". Singleline lets a
        // reason span lines, and the lazy group stops it at the nearest voucher bracket.
        foreach (Match m in Regex.Matches(satir, @"\d+\s*:\s*(?<ne>.+?)\s*\(\s*Fi[şs]\s*No\s*:\s*(?<no>\d+)\s*Fi[şs]\s*Tarihi\s*:\s*(?<t>[\d-]+)\s*\)", RegexOptions.Singleline))
        {
            var ne = m.Groups["ne"].Value;
            // Known reasons are checked in this order and the first match wins. An unknown reason
            // is kept as raw text with "gl-…:" prefixes removed and whitespace collapsed.
            var neden = Regex.IsMatch(ne, @"en az iki .*entryDetail", RegexOptions.IgnoreCase) ? "fişte en az iki satır olmalı (tek satırlı fiş)"
                : Regex.IsMatch(ne, @"totalDebit.*totalCredit", RegexOptions.IgnoreCase) ? "borç ve alacak toplamı eşit değil"
                : Regex.IsMatch(ne, @"documentType|belge t[üu]r", RegexOptions.IgnoreCase) ? "belge türü eksik/hatalı"
                : Regex.IsMatch(ne, @"documentNumber|belge no|evrak", RegexOptions.IgnoreCase) ? "belge (evrak) no eksik/hatalı"
                : Regex.IsMatch(ne, @"documentDate|belge tarih", RegexOptions.IgnoreCase) ? "belge tarihi eksik/hatalı"
                : Regex.Replace(Regex.Replace(ne, @"gl-[a-z]+:", ""), @"\s+", " ").Trim();
            var no = m.Groups["no"].Value;
            var mesajTarih = m.Groups["t"].Value;
            // A parseable date is reformatted as dd.MM.yyyy; otherwise the raw text from the
            // message is kept.
            var t = DateTime.TryParse(mesajTarih, out var d) ? d.ToString("dd.MM.yyyy") : mesajTarih;
            var anahtar = $"Fiş {no} ({t})";
            // Reasons are grouped by voucher number and date, and a repeated reason for the same
            // voucher appears only once.
            if (!gruplar.TryGetValue(anahtar, out var nedenler)) gruplar[anahtar] = nedenler = new List<string>();
            if (!nedenler.Contains(neden)) nedenler.Add(neden);
        }

        // Produces, for example, "Fiş 12 (…): borç ve alacak toplamı eşit değil, belge türü
        // eksik/hatalı → Garbebex'da fişi düzeltin", with vouchers joined by "; ".
        if (gruplar.Count > 0)
            return string.Join("; ", gruplar.Select(g => g.Key + ": " + string.Join(", ", g.Value))) + " → Garbebex'da fişi düzeltin";

        // When no voucher block matches, the whole message is returned on one line, and an empty
        // or whitespace-only message becomes "Bilinmeyen hata".
        var duz = Regex.Replace(satir, @"\s+", " ").Trim();
        return duz.Length == 0 ? "Bilinmeyen hata" : duz;
    }

    /// <summary>
    /// Garbebex'nın ham mesajını işletmeci için okunabilir hâle getirir: fiş numaraları çıkarılır ve mesaja göre bir çözüm önerisi eklenir.
    /// </summary>
    public static string GarbebexHatasiniAcikla(string mesaj)
    {
        // Fiş numaraları birden çok parantezde gelebilir.
        var noRx = new Regex(@"((?:\(?\d+\)?[\s,]*)+)\s*nolu\s*fi[şs]", RegexOptions.IgnoreCase);
        // Extracts each number in the digit run before "nolu fiş", so "(12) (15), 18 nolu fiş"
        // yields 12, 15, 18, with duplicates removed in first-seen order.
        var nolar = noRx.Matches(mesaj).SelectMany(m => Regex.Matches(m.Groups[1].Value, @"\d+").Select(x => x.Value)).Distinct().ToList();
        // Lines are trimmed, and empty and repeated lines are dropped, keeping the first
        // occurrence and its order.
        var satirlar = mesaj.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
        var metin = string.Join("\n", satirlar);

        if (nolar.Count == 0) return metin;   // Fiş numarası çıkaramadık — mesajı olduğu gibi göster.

        // Captures the code written just before "belge türünün tanımı yok", so the suggestion can
        // name the undefined document types.
        var belgeTuru = Regex.Matches(metin, @"(?<kod>\S+)\s+belge\s+t[üu]r[üu]n[üu]n\s+tan[ıi]m[ıi]\s+yok", RegexOptions.IgnoreCase).Select(x => x.Groups["kod"].Value).Distinct().ToList();
        // Suggestions are chosen in priority order: multiple documents, then undefined type codes,
        // then a general document-field hint, then a generic fallback.
        var oneri = Regex.IsMatch(metin, @"birden fazla belge", RegexOptions.IgnoreCase)
            ? "Garbebex'da bu fişlerde aynı kayda birden fazla belge bilgisi girilmiş; fişi açıp fazla belge satırını silin ya da her belgeyi ayrı satıra/fişe ayırın."
            : belgeTuru.Count > 0
            ? "Fişte \"" + string.Join("\", \"", belgeTuru) + "\" belge türü kullanılmış ama bu kod Garbebex'nın e-Defter belge türü tanımlarında yok. " +
              "Garbebex'da belge türü tanımlarına bu kodu ekleyip e-Defter karşılığını seçin (ör. gider pusulası için \"Diğer\" ve açıklama \"Gider Pusulası\") ya da fişteki belge türünü tanımlı bir türle değiştirin."
            : Regex.IsMatch(metin, @"belge\s+t[üu]r|evrak", RegexOptions.IgnoreCase)
            ? "Garbebex'da bu fişlerin satırlarına belge türü, belge (evrak) no ve belge tarihi girilmeli (e-Defter bunları zorunlu tutar)."
            : "Garbebex'da bu fişleri düzeltin.";
        // The result is the cleaned message followed by one indented arrow line listing the
        // voucher numbers and the suggestion.
        return $"{metin}" +
               $"\n   → Fiş no: {string.Join(", ", nolar)}. {oneri} Düzeltip defteri yeniden oluşturun.";
    }
}

/// <summary>Test ortamı imzacısı — tek seferlik anahtar ve kendinden imzalı sertifikayla özeti kendisi imzalar.</summary>
public sealed class TestImzaci : TaltaVik.Imza.IImzaci, IDisposable
{
    /// <summary>
    /// Holds either an RSA or an ECDSA key, chosen in the constructor. OzetImzala picks the signing
    /// path from its runtime type, and Dispose releases it.
    /// </summary>
    private readonly System.Security.Cryptography.AsymmetricAlgorithm _anahtar;
    public System.Security.Cryptography.X509Certificates.X509Certificate2 Sertifika { get; }
    /// <param name="ec">true ise ECDSA P-256 anahtarı, değilse RSA-2048 anahtarı kullanılır.</param>
    public TestImzaci(bool ec = false)
    {
        CertificateRequest istek;
        if (ec)
        {
            var anahtar = EcDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            _anahtar = anahtar;
            istek = new CertificateRequest(
                "CN=TaltaVik Test, C=TR, SERIALNUMBER=11111111111", anahtar, System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        else
        {
            var anahtar = System.Security.Cryptography.RSA.Create(2048);
            _anahtar = anahtar;
            istek = new CertificateRequest(
                "CN=TaltaVik Test, C=TR, SERIALNUMBER=11111111111", anahtar,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }
        // Key usage is limited to NonRepudiation and marked critical.
        istek.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(
            System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.NonRepudiation, true));
        // Validity runs from one day ago to 30 days ahead, so the certificate is usable at once
        // even with small clock differences.
        Sertifika = istek.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
    }

    /// <summary>
    /// The caller supplies an already computed digest. RSA signs it with PKCS#1 v1.5 padding under
    /// the given algorithm; the ECDSA branch ignores alg and signs the digest bytes directly, in
    /// IEEE P1363 format.
    /// </summary>
    public byte[] OzetImzala(byte[] ozet, System.Security.Cryptography.HashAlgorithmName alg) =>
        _anahtar is System.Security.Cryptography.RSA rsa
            ? rsa.SignHash(ozet, alg, System.Security.Cryptography.RSASignaturePadding.Pkcs1)
            : ((System.Security.Cryptography.ECDsa)_anahtar).SignHash(ozet);

    /// <summary>
    /// Only the private key is disposed here.
    /// </summary>
    public void Dispose() => _anahtar.Dispose();
}
