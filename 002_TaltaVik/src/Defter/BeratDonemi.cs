/*
 * Decides whether a company's receipts are filed monthly or quarterly. A period stored in settings
 * under the company's Kimlik wins; otherwise the result is guessed from the legal-form text or
 * from whether a TCKN is present. Kaydet writes or clears that stored value and saves settings, so
 * clearing it makes Belirle fall back to the guess. PortalMetnindenOku reads periods from pasted
 * portal text, and Metin builds the label shown to the user. All upper-casing uses the Turkish
 * culture held in Tr.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TaltaVik.Core;
using TaltaVik.Servis;

namespace TaltaVik.Defter;

/// <summary>Berat dönemi (aylık / 3 aylık) belirleme.</summary>
public static class BeratDonemi
{
    /// <summary>Şirketin bilinen dönemi + (neden eksikse) tahmin. (dönem, tahmin mi?)</summary>
    public static (BeratPeriyodu d, bool tahmin) Belirle(Sirket s, Ayarlar a) =>
        a.BeratDonemleri.TryGetValue(s.Kimlik, out var p) && Enum.TryParse<BeratPeriyodu>(p, out var d)
            ? (d, false)
            : (Tahmin(s), true);

    /// <summary>Şirketin berat dönemini ayarlara yazar; null verilirse kaydı siler (dönem yeniden tahmin edilir).</summary>
    public static void Kaydet(Sirket s, Ayarlar a, BeratPeriyodu? p)
    {
        // A null period deletes the entry, so Belirle returns Tahmin's result flagged as a guess;
        // an unparsable stored string has the same effect.
        if (p == null)
            a.BeratDonemleri.Remove(s.Kimlik);
        else
            a.BeratDonemleri[s.Kimlik] = p.Value.ToString();
        // Settings are saved on every call, even when removing a key that was not there.
        a.Kaydet();
    }

    public static BeratPeriyodu Tahmin(Sirket s)
    {
        // Garbebex'daki HukukiMahiyet serbest giriliyor (yazım biçimi kâğıttan büyük harf, latin
        // harf); Türkçe büyük harf + I/İ + aksansız yazımla karşılaştırmaya çeviriyoruz.
        var h = (s.HukukiMahiyet ?? "").ToUpper(Tr).Replace('Ş', 'S').Replace('İ', 'I')
            .Replace('Ç', 'C').Replace('Ğ', 'G').Replace('Ö', 'O').Replace('Ü', 'U');
        // An empty or null legal form skips keyword matching and goes straight to the TCKN
        // fallback.
        if (h.Length > 0)
        {
            // VUK m.177 (tic. kimse; şirketler): aylık
            string[] sirket = ["ANONIM", "A.S", "LIMITED", "LTD", "KOOPERATIF", "PAYLARA", "KURUM", "DERNEK", "VAKIF", "IKTISADI"];
            // Gelir Vergisi K.: şahıs, kollektif, komandit, komandite payları, serbest meslek (basit usulü dâhil)
            string[] sahis = ["SAHIS", "GERCEK", "ADI ORT", "KOLLEKTIF", "KOMANDIT", "SERBEST MESLEK", "BASIT"];
            // Company keywords are checked first, so text holding both kinds matches monthly.
            // Upper-casing must run before the letter replacements: "Anonim Şirketi" becomes
            // "ANONIM SIRKETI" and matches "ANONIM" as a substring.
            if (sirket.Any(h.Contains)) return BeratPeriyodu.Aylik;
            if (sahis.Any(h.Contains)) return BeratPeriyodu.UcAylik;
        }
        // Garbebex'da hukuki şeklin boş kaldığı durumlar için yedek: TCKN'li kayıt → serbest meslek
        return s.TckNo.HasValue ? BeratPeriyodu.UcAylik : BeratPeriyodu.Aylik;
    }

    /// <summary>Yükleme ekranında/ayarlarda gösterilen dönem metni (dönem + hangi pencereyle gönderileceği).</summary>
    public static string Metin(BeratPeriyodu p, bool tahmin, int ay)
    {
        var aylar = Tr.DateTimeFormat.AbbreviatedMonthNames;
        // (ay - 1) / 3 * 3 gives the 0-based index of the quarter's first month. For ay = 5, 4 / 3
        // * 3 = 3, so the names at index 3 and 5 are shown. Monthly periods ignore ay.
        var metin = p == BeratPeriyodu.Aylik ? "Aylık" : $"3 Aylık · {aylar[(ay - 1) / 3 * 3]}–{aylar[(ay - 1) / 3 * 3 + 2]}";
        return tahmin ? metin + " (tahmin)" : metin;
    }

    /// <summary>Serbest SMMM'nin portalda kopyaladığı liste metnini okur: satır satır gezer, firma
    /// adı/VKN eşleşen satırda ya da altındaki satırlarda "Aylık"/"3 Aylık" geçiyorsa o şirkete atar.
    /// Eşleşirken firma adı yalnız 4+ karakterse kullanılıyor — çok kısa adlar başka firmaların
    /// satırlarına bulaşırdı; VKN araması zaten kesin işaretici olduğu için onu koruyoruz.</summary>
    public static Dictionary<string, BeratPeriyodu> PortalMetnindenOku(string metin, IEnumerable<Sirket> sirketler)
    {
        var bulunan = new Dictionary<string, BeratPeriyodu>();
        // Companies with an empty Kimlik are dropped, since an empty VKN pattern would match
        // almost any line.
        var liste = sirketler.Where(s => s.Kimlik.Length > 0).ToList();
        // Trim also removes the '\r' of Windows line endings. Blank lines are removed, so the
        // three-line look-ahead counts only non-empty lines.
        var satirlar = metin.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        for (int i = 0; i < satirlar.Length; i++)
        {
            var satir = satirlar[i];
            var sonuc = SatirDonemi(satir);
            foreach (var s in liste)
            {
                // The first match wins; a company already assigned is never reassigned by later
                // lines.
                if (bulunan.ContainsKey(s.Kimlik)) continue;
                // The digit lookarounds stop a VKN from matching inside a longer number.
                bool vknVar = Regex.IsMatch(satir, @"(?<!\d)" + Regex.Escape(s.Kimlik) + @"(?!\d)");
                bool adVar = s.KisaAd.Length >= 4
                             && satir.ToUpper(Tr).Contains(s.KisaAd.ToUpper(Tr));
                if (!vknVar && !adVar) continue;
                // "AYLIK"/"3 AYLIK" anahtar kelimesi satırın kendisinde değil, firma adı satırının
                // altındaki satırlarda geçebiliyor — satırda yoksa sonraki 3 satır da denenir.
                var d = sonuc;
                // Lines i+1 through i+3 are tried in order, stopping at the first one that names a
                // period.
                for (int k = i + 1; d == null && k < Math.Min(satirlar.Length, i + 4); k++)
                    d = SatirDonemi(satirlar[k]);
                // If no period is found, the company stays unassigned, and a later matching line
                // can still assign it.
                if (d != null) bulunan[s.Kimlik] = d.Value;
            }
        }
        return bulunan;
    }

    /// <summary>Bir satırda "3 AYLIK"/"ÜÇ AYLIK"/"UC AYLIK" varsa UcAylik, düz "AYLIK" varsa Aylik;
    /// hiçbiri yoksa null (satır döneme dair bir bilgi taşımıyor).</summary>
    private static BeratPeriyodu? SatirDonemi(string satir)
    {
        var b = satir.ToUpper(Tr);
        // This is checked before plain "AYLIK" because the quarterly text contains it too. "ÜÇ (3)
        // AYLIK" matches. "13 AYLIK" does not match here, because its 3 follows a digit; it falls
        // through to monthly instead.
        if (Regex.IsMatch(b, @"((?<!\d)3|ÜÇ|UC)\s*(\(3\)\s*)?AYL[Iİ]K")) return BeratPeriyodu.UcAylik;
        // Turkish upper-casing turns "aylık" into "AYLIK" but "aylik" into "AYLİK", hence [Iİ].
        // The letter lookarounds reject longer words such as "AYLIKLAR".
        if (Regex.IsMatch(b, @"(?<![A-ZÇĞİÖŞÜ])AYL[Iİ]K(?![A-ZÇĞİÖŞÜ])")) return BeratPeriyodu.Aylik;
        return null;
    }

    /// <summary>
    /// Turkish culture maps i to İ and ı to I, which the matching above relies on.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}
