/*
 * Turns the accounting software's raw monthly ledger exports into signed files and upload ZIPs.
 * Hazirla drives the flow. For each part it downloads the K and Y ledgers and their certificates
 * through Indir, which unpacks the XML and checks it against the server-side MD5. It then signs
 * each ledger, writes it read-only through Yaz and validates it with Denetle. Only after that does
 * it build the certificate from the ledger's signature value and on-disk size. A ledger report is
 * added when the period ends at month end, and Paketleyici then zips every prepared file, one by
 * one and grouped by kind, in the same month folder.
 */
using TaltaVik.Core;
using TaltaVik.Dogrulama;
using TaltaVik.Imza;
using TaltaVik.Lisans;
using TaltaVik.Servis;

namespace TaltaVik.Defter;

/// <summary>
/// Garbebex'nın ürettiği ham XML'ler → imzalı defter ve berat
/// → GİB'e gönderilecek ZIP'ler.
/// </summary>
public class DefterIsleyici
{
    private readonly GarbebexIstemci _garbebex;
    private readonly Ayarlar _ayarlar;
    private readonly XadesImzalayici _imzalayici;

    public DefterIsleyici(GarbebexIstemci garbebex, IImzaci imzaci, ZamanDamgasi? zamanDamgasi, Ayarlar ayarlar)
    {
        _garbebex = garbebex;
        _ayarlar = ayarlar;
        // The signer is built once per instance, so every file in a run goes through the same
        // signer and timestamp source.
        _imzalayici = new XadesImzalayici(imzaci, zamanDamgasi);
    }

    /// <summary>
    /// Builds output\identity\period\month. Slashes in the period bounds become dots so the bounds
    /// form one folder name, and the month is zero-padded (3 becomes "03"). yil is not part of the
    /// path.
    /// </summary>
    public static string AyKlasoru(string cikti, Sirket s, int yil, int ay)
        => Path.Combine(cikti, s.Kimlik, (s.DonemBas + "-" + s.DonemBit).Replace('/', '.'), ay.ToString("00"));

    /// <summary>
    /// Garbebex'nın defter dosyası adı firma kimliğiyle başlar: {firma kimliği}-….
    /// Kimlik farklıysa dosya yanlış klasöre yazılırdı; bu yüzden işlem durdurulur.
    /// </summary>
    internal static void KimlikDenetle(Sirket sirket, string dosyaAdi, string klasor)
    {
        // Everything before the first hyphen is taken as the identity. A name with no hyphen
        // yields the whole name, which then fails the comparison unless it equals the identity
        // exactly.
        var dosyaKimlik = dosyaAdi.Split('-')[0];
        if (dosyaKimlik != sirket.Kimlik)
        {
            throw new EDefterHatasi(
                $"{sirket.KisaAd}: Garbebex defteri {dosyaKimlik} numarasıyla adlandırıyor, şirket kartındaki kimlik ise {sirket.Kimlik}. " +
                "Dosyalar yanlış klasöre yazılmasın diye işlem durduruldu. Garbebex'da şirket kartındaki VKN/TCKN bilgisini kontrol edin.");
        }
        // Reached only after the check passes, so a mismatched identity never creates the month
        // folder.
        Directory.CreateDirectory(klasor);
    }

    public async Task<AySonucu> Hazirla(Sirket sirket, int yil, int ay, IProgress<string> ilerleme, CancellationToken iptal)
    {
        // Mükellef sayısı lisans sınırına giriyorsa önce dur
        await LisansYoneticisi.MukellefIzni(sirket.Kimlik, sirket.KisaAd, iptal);

        var klasor = AyKlasoru(_ayarlar.CiktiKlasoru, sirket, yil, ay);
        // Year times 100 plus month gives a yyyymm integer that orders like the calendar, which is
        // what DefterRaporuGerekli compares against.
        int donem = yil * 100 + ay;
        // This only logs a warning, so a missing previous month never stops preparation.
        OncekiAyKontrolu(sirket, yil, ay);

        ilerleme.Report(sirket.KisaAd + ": Garbebex'daki defter kayıtları alınıyor...");
        var parcalar = await _garbebex.AyinParcalari(sirket.DonemId, yil, ay);
        // Throws before anything is written, so an empty month leaves no files behind.
        if (parcalar.Count == 0)
            throw new EDefterHatasi(
                $"{sirket.KisaAd}: {ay:00}/{yil} için Garbebex'da e-defter kaydı yok. " +
                "Önce 'Garbebex'da Defter Oluştur' ile kayıt oluşturun.");

        var hazir = new List<HazirDosya>();

        foreach (var d in parcalar)
        {
            // Each part produces K and then Y, each followed by its certificate (KB or YB), so
            // hazir holds ledger–certificate pairs in this order.
            foreach (var tur in new[] { DefterTuru.K, DefterTuru.Y })
            {
                iptal.ThrowIfCancellationRequested();
                var beratTuru = tur == DefterTuru.K ? DefterTuru.KB : DefterTuru.YB;

                var (defterAd, defterHam) = await Indir(sirket, d, tur, ilerleme, iptal);
                var (beratAd, beratHam) = await Indir(sirket, d, beratTuru, ilerleme, iptal);
                // Both downloads finish before this check, and only the ledger's name is checked.
                KimlikDenetle(sirket, defterAd, klasor);

                // defterin imza değeri beratta özet olarak kullanılır
                ilerleme.Report(defterAd + ": imzalanıyor...");
                var defterYol = Path.Combine(klasor, defterAd + ".xml");
                var defterImzali = await _imzalayici.Imzala(DefterSablonu.Defter(defterHam, tur), iptal);
                Yaz(defterYol, defterImzali);
                Denetle(defterYol, defterImzali, tur);
                hazir.Add(new HazirDosya(tur, defterYol));

                // The SignatureValue is read back from the signed ledger text and passed into the
                // certificate as the ledger's digest.
                var defterOzet = ImzaDogrulayici.Dogrula(defterImzali, false).SignatureValue;

                ilerleme.Report(beratAd + ": berat oluşturuluyor ve imzalanıyor...");
                var beratYol = Path.Combine(klasor, beratAd + ".xml");
                // The size is taken from the file Yaz just wrote, so it counts the BOM-less UTF-8
                // bytes on disk. The ledger therefore has to be written before its certificate is
                // built.
                var beratXml = DefterSablonu.Berat(beratHam, beratTuru, defterOzet,
                    new FileInfo(defterYol).Length);
                var beratImzali = await _imzalayici.Imzala(beratXml, iptal);
                Yaz(beratYol, beratImzali);
                Denetle(beratYol, beratImzali, beratTuru);

                hazir.Add(new HazirDosya(beratTuru, beratYol));
            }

            // Checked once per part, after both K and Y pairs are done.
            if (DefterRaporuGerekli(d, donem))
            {
                var (drAd, drHam) = await Indir(sirket, d, DefterTuru.DR, ilerleme, iptal);
                ilerleme.Report(drAd + ": imzalanıyor...");
                var drYol = Path.Combine(klasor, drAd + ".xml");
                var drImzali = await _imzalayici.Imzala(DefterSablonu.Defter(drHam, DefterTuru.DR), iptal);
                Yaz(drYol, drImzali);
                Denetle(drYol, drImzali, DefterTuru.DR);
                hazir.Add(new HazirDosya(DefterTuru.DR, drYol));
            }
        }

        // Only certificate and report ZIP paths come back. The active profile's threshold decides
        // which KB ZIPs also carry their ledger.
        var zipler = Paketleyici.Paketle(klasor, hazir, Profil.Aktif.KebirBeratTekBasinaIlkDonem);
        var sonuc = new AySonucu(sirket, yil, ay, klasor, hazir, zipler);
        Log.Basari(sonuc.Ozet);
        return sonuc;
    }

    /// <summary>
    /// Defter raporu (<c>-DR-</c>) yalnız defter dönemi ay sonunda bittiğinde gerekir:
    /// bitiş tarihinden sonraki ilk gün ayın 1'i olmalı.
    /// Bitiş tarihi okunamazsa rapor alınır.
    /// </summary>
    private static bool DefterRaporuGerekli(DefterNo d, int donem)
    {
        if (donem < 201901) return false; // 2019-01'den önce kapsam dışı
        // Three formats are tried with the invariant culture. Any other format, or an empty value,
        // falls through to true.
        if (!DateTime.TryParseExact(d.BitTarih,
                ["dd/MM/yyyy", "dd.MM.yyyy", "yyyy-MM-dd"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var bitis))
            return true;
        // The end date is the last day of its month exactly when the next day is the 1st. For
        // example, an end on the 30th of a 31-day month gives the 31st, so no report is needed.
        return bitis.AddDays(1).Day == 1;
    }

    private async Task<(string ad, string xml)> Indir(Sirket s, DefterNo d, DefterTuru tur, IProgress<string> ilerleme, CancellationToken iptal)
    {
        var kod = tur.ToString(); // K, Y, KB, YB, DR
        ilerleme.Report(s.KisaAd + ": " + DefterTuruUzanti.Ad(tur) + " Garbebex'dan alınıyor...");

        // The client returns its own file name and the ZIP bytes. Only the first entry whose name
        // ends in .xml (in any case) is used.
        var (garbebexAd, zip) = await _garbebex.XmlIndir(s, s.DonemId, d.PartNo, kod, ilerleme, iptal);

        // İçinden xml'i çıkar
        using var arsiv = new System.IO.Compression.ZipArchive(new MemoryStream(zip));
        var giris = arsiv.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    ?? throw new EDefterHatasi("Garbebex'dan gelen " + DefterTuruUzanti.Ad(tur) + " ZIP'inde XML yok.");
        using var ms = new MemoryStream();
        using (var f = giris.Open()) f.CopyTo(ms);
        // The raw bytes are kept so that they can be hashed before being decoded.
        var baytlar = ms.ToArray();

        // Garbebex'daki özet ya XML baytlarının ya da ZIP'in MD5'i olabilir; ikisinden biri tutmalı.
        var beratMd5 = DefterTuruUzanti.BeratMi(tur) || tur == DefterTuru.DR;
        // Certificates and reports query the digest under the code plus "_MD5" (for example
        // "KB_MD5"), while ledgers use the bare code.
        var tip = beratMd5 ? kod + "_MD5" : kod;
        try
        {
            var ozet = await _garbebex.Ozet(s.DonemId, d.PartNo, tip);
            // An empty or blank digest skips the comparison entirely.
            if (!string.IsNullOrWhiteSpace(ozet))
            {
                var md5Gov = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(baytlar));
                var md5Zip = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(zip));
                var karsilastir = ozet.Trim();
                // Case is ignored because Convert.ToHexString produces upper-case hex.
                if (!karsilastir.Equals(md5Gov, StringComparison.OrdinalIgnoreCase)
                    && !karsilastir.Equals(md5Zip, StringComparison.OrdinalIgnoreCase))
                {
                    throw new EDefterHatasi(
                        $"{DefterTuruUzanti.Ad(tur)} Garbebex'daki özetle uyuşmuyor (dosya değişmiş olabilir). Tekrar deneyin. " +
                        $"[Garbebex: {ozet}, xml: {md5Gov}, zip: {md5Zip}]");
                }
            }
        }
        catch (EDefterHatasi ex) when (ex.Message.Contains("işlemi bulunamadı"))
        {
            // Only a lookup error whose message contains this phrase is downgraded to a warning.
            // The mismatch error thrown above carries different text and still propagates.
            Log.Uyari(ex.Message);
        }

        // The client's name is kept when Coz recognises it; otherwise the entry name without .xml
        // is used. Hazirla appends .xml, and KimlikDenetle reads the identity from this name.
        var ad = DefterTuruYardimci.Coz(garbebexAd) is not null ? garbebexAd : System.IO.Path.GetFileNameWithoutExtension(giris.Name);
        return (ad, System.Text.Encoding.UTF8.GetString(baytlar));
    }

    /// <summary>GİB'e gitmeden önce: şema + (açıksa) Schematron kuralları.</summary>
    private void Denetle(string yol, string metin, DefterTuru tur)
    {
        // When Dogrula is off, Schematron is skipped as well.
        if (!_ayarlar.Dogrula) return;

        // Schema errors stop the run before Schematron is reached, and at most five of them appear
        // in the message.
        var sema = SemaDogrulayici.Dogrula(metin, 50);
        if (sema.Count > 0)
            throw new EDefterHatasi(System.IO.Path.GetFileName(yol) + " GİB şemasına uymuyor:\n  " +
                                    string.Join("\n  ", sema.Take(5)));

        if (!_ayarlar.SchematronDogrula) return;
        var kural = SchematronDogrulayici.Dogrula(metin, tur, System.IO.Path.GetFileName(yol));
        // Messages starting with "[kural hatası]" are only logged. Every other message counts as a
        // violation and throws.
        var ihlaller = kural.Where(h => !h.StartsWith("[kural hatası]")).ToList();
        foreach (var h in kural.Except(ihlaller))
            Log.Uyari(System.IO.Path.GetFileName(yol) + ": " + h);
        if (ihlaller.Count > 0)
            throw new EDefterHatasi(System.IO.Path.GetFileName(yol) + " GİB kurallarına (Schematron) uymuyor:\n  " +
                                    string.Join("\n  ", ihlaller.Take(5)));
    }

    /// <summary>Var olan dosyanın üzerine yazılırsa eskisi yedeklenir.</summary>
    private static void Yaz(string yol, string metin)
    {
        if (File.Exists(yol))
        {
            // The backup keeps the full file name and appends a local timestamp, so x.xml becomes
            // x.xml.yyyyMMdd-HHmmss.yedek.
            var yedek = yol + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".yedek";
            // Files written here end up read-only, so the attribute has to be cleared before the
            // move.
            File.SetAttributes(yol, FileAttributes.Normal);
            File.Move(yol, yedek);
            Log.Uyari(System.IO.Path.GetFileName(yol) + " zaten vardı, yedeklendi: " + System.IO.Path.GetFileName(yedek));
        }
        // UTF-8 without a BOM, so the file length used for the certificate equals the encoded text
        // bytes.
        File.WriteAllText(yol, metin, new System.Text.UTF8Encoding(false));
        File.SetAttributes(yol, FileAttributes.ReadOnly);
    }

    /// <summary>Defterler sırayla imzalanmalı; önceki ayın imzalı yevmiyesi yoksa uyarır.</summary>
    private void OncekiAyKontrolu(Sirket s, int yil, int ay)
    {
        if (ay == 1) return; // Ocak ayında kontrol edecek önceki ay yok
        var once = AyKlasoru(_ayarlar.CiktiKlasoru, s, yil, ay - 1);
        // This only looks for a Y-named XML file in the previous month's folder; it does not check
        // the signature.
        if (!Directory.Exists(once) || !Directory.EnumerateFiles(once, "*-Y-*.xml").Any())
            Log.Uyari($"{s.KisaAd}: {ay - 1:00}/{yil} ayının imzalı yevmiyesi bu bilgisayarda bulunamadı ({once}). " +
                      "Defterler sırayla imzalanmalıdır; önceki ay başka yerde imzalandıysa sorun yok.");
    }
}

/// <summary>
/// İmzalı dosyalardan ZIP'ler: her dosya için ayrı ZIP (beratlara gerektiğinde
/// defteri de eklenir) ile Kebirler.zip, Yevmiyeler.zip ve Beratlar.zip.
/// </summary>
public static class Paketleyici
{
    /// <summary>Berat ve defter raporu ZIP'lerinin yollarını döner.</summary>
    public static List<string> Paketle(string klasor, List<HazirDosya> dosyalar, int kebirTekBasinaIlkDonem)
    {
        var paketler = new List<string>();

        // GİB şablon XSLT'leri (xslt/); klasörde zaten varsa dokunulmaz
        foreach (var kaynak in Kaynak.Listele("xslt/"))
        {
            var hedef = Path.Combine(klasor, Path.GetFileName(kaynak));
            if (!File.Exists(hedef))
            {
                using var src = Kaynak.Ac(kaynak);
                using var dst = File.Create(hedef);
                src.CopyTo(dst);
            }
        }

        foreach (var d in dosyalar)
        {
            // Each file gets a same-named .zip beside it, so a name ending in -YB-….xml becomes
            // -YB-….zip.
            var zipYolu = Path.ChangeExtension(d.Yol, ".zip");
            var icerik = new List<string> { d.Yol };
            // YB and EB always carry their ledger. KB does so only when Coz parses the path and
            // its period comes before kebirTekBasinaIlkDonem; if Coz returns null, the KB ZIP
            // holds the certificate alone.
            var defterEklenir = d.Tur == DefterTuru.YB || d.Tur == DefterTuru.EB ||
                               (d.Tur == DefterTuru.KB &&
                                DefterTuruYardimci.Coz(d.Yol) is (_, var kDonem, _, _)
                                && kDonem < kebirTekBasinaIlkDonem);
            if (defterEklenir)
            {
                var (defterOnEk, beratOnEk) = d.Tur switch
                {
                    DefterTuru.YB => ("-Y-", "-YB-"),
                    DefterTuru.KB => ("-K-", "-KB-"),
                    _ => ("-E-", "-EB-"),
                };
                // The ledger path is derived by swapping the certificate marker for the ledger
                // marker. If that ledger is missing, a warning is logged and the ZIP holds only
                // the certificate.
                var defterYolu = d.Yol.Replace(beratOnEk, defterOnEk);
                if (File.Exists(defterYolu)) icerik.Add(defterYolu);
                else Log.Uyari(Path.GetFileName(d.Yol) + " paketine eklenecek defter bulunamadı: " + Path.GetFileName(defterYolu));
            }
            ZipYaz(zipYolu, icerik);
            // Ledger ZIPs are written too but are not returned.
            if (DefterTuruUzanti.BeratMi(d.Tur) || d.Tur == DefterTuru.DR) paketler.Add(zipYolu);
        }

        // Kebirler / Yevmiyeler / Beratlar
        ZipYaz(Path.Combine(klasor, "Kebirler.zip"),
               dosyalar.Where(d => d.Tur == DefterTuru.K).Select(d => d.Yol));
        // Each aggregate is rebuilt from this run's files only. A kind with no files leaves any
        // older aggregate untouched, because ZipYaz returns before deleting.
        ZipYaz(Path.Combine(klasor, "Yevmiyeler.zip"),
               dosyalar.Where(d => d.Tur == DefterTuru.Y).Select(d => d.Yol));
        ZipYaz(Path.Combine(klasor, "Beratlar.zip"),
               dosyalar.Where(d => DefterTuruUzanti.BeratMi(d.Tur) || d.Tur == DefterTuru.DR).Select(d => d.Yol));

        return paketler;
    }

    /// <summary>Dosyaları ZIP'e paketler; zaten varsa önce kaldırır, boşsa ZIP üretmez.</summary>
    private static void ZipYaz(string yol, IEnumerable<string> dosyalar)
    {
        var liste = dosyalar.ToList();
        if (liste.Count == 0) return;
        // Create mode fails on an existing file, so the old archive is removed first.
        if (File.Exists(yol)) File.Delete(yol);
        using var arsiv = System.IO.Compression.ZipFile.Open(yol, System.IO.Compression.ZipArchiveMode.Create);
        foreach (var f in liste)
            arsiv.CreateEntryFromFile(f, Path.GetFileName(f), System.IO.Compression.CompressionLevel.Optimal);
    }
}
