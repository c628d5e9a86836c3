/*
 * Runs an end-to-end self-test on sample ledger files using a generated test key instead of a real
 * e-signature. Each sample K and Y book and its berat is signed, checked for signature, XSD and
 * Schematron, and then packaged. After that the code runs fixed inputs through many helpers: the
 * GİB envelope, GİB status interpretation, berat period guessing, Garbebex message parsing,
 * archiving, identity checks, zip pre-checks and the signing session. Every failure adds to the
 * shared counter `hata`, and the method returns 0 only if it stays zero. Order matters: packaging
 * reads `hazir`, the marker step uses the first package, and the expected file count depends on
 * what the loop produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TaltaVik.Arayuz;
using TaltaVik.Core;
using TaltaVik.Dogrulama;
using TaltaVik.Gib;
using TaltaVik.Imza;
using TaltaVik.Servis;

namespace TaltaVik.Defter;

/// <summary>Gerçek e-İmza içermeyen örnek dosyalarla imzalama/doğrulama sınavı.</summary>
public static class OzTest
{
    /// <summary>
    /// `kaynakKlasor` holds the sample XML files and `hedefKlasor` receives the signed output. A
    /// non-null `tsaUrl` adds a time stamp from that server, and `ec` picks an ECDSA P-256 key
    /// instead of RSA 2048. The return value is the process exit code: 0 when every check passed, 1
    /// otherwise.
    /// </summary>
    public static async Task<int> Calistir(string kaynakKlasor, string hedefKlasor, string? tsaUrl, bool ec = false)
    {
        // Created first because every later write goes into this folder; if it already exists,
        // nothing happens.
        Directory.CreateDirectory(hedefKlasor);
        // One test key serves the XAdES signer and the GİB envelope below, and `using` disposes it
        // when the method ends.
        using var imzaci = new TestImzaci(ec);
        Console.WriteLine("Test anahtarı: " + (ec ? "ECDSA P-256" : "RSA 2048"));
        // `zd` stays null without a TSA URL. `Denetle` passes `zd != null` to the signature check,
        // so it asks for a time stamp only when one was actually added.
        var zd = tsaUrl == null ? null : TaltaVik.Imza.ZamanDamgasi.Ozel(tsaUrl);
        var imzalayici = new XadesImzalayici(imzaci, zd);
        // Collects each signed file with its ledger type; `Paketleyici.Paketle` later builds the
        // zip packages from exactly this list.
        var hazir = new List<HazirDosya>();
        var hata = 0;

        // `new UTF8Encoding(false)` writes no byte order mark, so the file holds only the text's
        // UTF-8 bytes. The berat step later reads this file's length.
        void Kaydet(string ad, string metin) =>
            File.WriteAllText(Path.Combine(hedefKlasor, ad), metin, new UTF8Encoding(false));

        // Runs the signature, XSD and Schematron validators, prints one summary line, and returns
        // true only when the signature is valid and both lists are empty.
        bool Denetle(string ad, string metin, DefterTuru tur)
        {
            var s = ImzaDogrulayici.Dogrula(metin, zd != null);
            var xsd = SemaDogrulayici.Dogrula(metin);
            var sch = SchematronDogrulayici.Dogrula(metin, tur, ad);
            Console.WriteLine($"  {ad}: imza {(s.Gecerli ? "GEÇERLİ" : "GEÇERSİZ")}, XSD {(xsd.Count == 0 ? "geçerli" : xsd.Count + " hata")}, " +
                              $"Schematron {(sch.Count == 0 ? "geçerli" : sch.Count + " hata")}");
            // At most eight messages from all three validators together are printed, so a badly
            // broken file does not flood the console.
            foreach (var d in s.Hatalar.Concat(xsd).Concat(sch).Take(8)) Console.WriteLine("     ! " + d);
            return s.Gecerli && xsd.Count == 0 && sch.Count == 0;
        }

        // Builds a company in which only the legal-nature text and the TCKN vary, for the
        // period-guess table below.
        static Sirket OrnekSirket(string? mahiyet, long? tckn) =>
            new(1, 1, "X", "", "", "1234567890", tckn, HukukiMahiyet: mahiyet);

        // Shorthand for a GİB status with a code and an optional message.
        static GibDurum GibKod(int kod, string mesaj = "") => new(kod, mesaj);

        // K→KB, Y→YB, DR (beratsız)
        foreach (var (tur, berat) in new (DefterTuru Tur, DefterTuru? Berat)[]
                 {(DefterTuru.K, DefterTuru.KB), (DefterTuru.Y, DefterTuru.YB), (DefterTuru.DR, null)})
        {
            // Örnek defterlerden; GIB- ile başlayan dosyaları atla
            var kaynakYolu = Directory.GetFiles(kaynakKlasor, $"*-{tur}-*.xml").FirstOrDefault(f => !Path.GetFileName(f).StartsWith("GIB-"));
            // A missing sample type is reported and skipped; it does not count as a failure.
            if (kaynakYolu == null) { Console.WriteLine($"  ({tur} dosyası yok, atlandı)"); continue; }
            var ad = Path.GetFileName(kaynakYolu);
            var kaynak = File.ReadAllText(kaynakYolu);
            // Keeps only the text from the first `<xbrli:xbrl` up to the end of the last closing
            // tag, dropping anything before or after the root element. The result is then wrapped
            // in newlines for the template.
            var bas = kaynak.IndexOf("<xbrli:xbrl", StringComparison.Ordinal);
            // `LastIndexOf` finds where the closing tag starts, and adding its 13 characters gives
            // the exclusive end. For example, a tag starting at 1000 gives `son` = 1013.
            var son = kaynak.LastIndexOf("</xbrli:xbrl>", StringComparison.Ordinal) + "</xbrli:xbrl>".Length;
            var kok = "\n" + kaynak[bas..son] + "\n";

            // K/Y defteri
            var defter = DefterSablonu.Defter(kok, tur);
            // The book is signed first because its signature value and saved file size both go
            // into its berat.
            var imzali = await imzalayici.Imzala(defter);
            Kaydet(ad, imzali);
            // A failed check on the book counts once but does not stop the berat and tamper steps
            // below.
            if (!Denetle(ad, imzali, tur)) hata++;
            hazir.Add(new HazirDosya(tur, Path.Combine(hedefKlasor, ad)));

            // Only K and Y have a berat type; DR gets `null` here and skips the berat, the
            // signature-value check and the tamper test.
            if (berat is { } bt)
            {
                // The berat sample's name comes from swapping the type segment, e.g.
                // `123-202601-K-000001.xml` becomes `123-202601-KB-000001.xml`. That file must
                // exist in the source folder, or `ReadAllText` throws.
                var beratKok = Path.Combine(kaynakKlasor, ad.Replace($"-{tur}-", $"-{bt}-"));
                var beratOzDosya = File.ReadAllText(beratKok);
                var bas2 = beratOzDosya.IndexOf("<xbrli:xbrl", StringComparison.Ordinal);
                var son2 = beratOzDosya.LastIndexOf("</xbrli:xbrl>", StringComparison.Ordinal) + "</xbrli:xbrl>".Length;
                // Unlike `kok`, this root gets only a trailing newline.
                var kok2 = beratOzDosya[bas2..son2] + "\n";
                // The signed book is verified again here, without a time stamp requirement, only
                // to read its `SignatureValue`, which the berat has to carry.
                var deger = ImzaDogrulayici.Dogrula(imzali, false).SignatureValue;
                var beratAd = Path.GetFileName(beratKok);
                // The berat template receives the root, the berat type, the book's signature value
                // and the byte length of the book file just saved. The result is then signed with
                // the same signer.
                var berat2 = await imzalayici.Imzala(DefterSablonu.Berat(kok2, bt, deger, new FileInfo(Path.Combine(hedefKlasor, ad)).Length));
                Kaydet(beratAd, berat2);
                if (!Denetle(beratAd, berat2, bt)) hata++;
                // Berat, defterin imza değerini içermeli
                if (!berat2.Contains("</xbrli:xbrl>\n<ds:SignatureValue>" + deger + "</ds:SignatureValue><ds:Signature "))
                { Console.WriteLine("     ! berat, defterin imza değerini içermiyor"); hata++; }
                // The berat is recorded after the book, so `hazir` lists each book before its
                // berat.
                hazir.Add(new HazirDosya(bt, Path.Combine(hedefKlasor, beratAd)));

                // imzadan sonra değiştirildiğinde tespit ediliyor mu?
                var bosluklu = imzali.Replace("<gl-cor:amount", "<gl-cor:amount ");
                // The first `Replace` only tests whether any `<gl-cor:amount` element exists. If
                // one does, the regex rewrites the first digit of every amount: 9 becomes 8 and
                // any other digit becomes 9, so `<gl-cor:amount>1500` becomes
                // `<gl-cor:amount>9500`. If none exists, the text stays unchanged. The five-second
                // timeout bounds the regex run.
                var degistirilmis = bosluklu != imzali ? Regex.Replace(imzali, @"(<gl-cor:amount[^>]*>)(\d)",
                    m => m.Groups[1].Value + (m.Groups[2].Value == "9" ? "8" : "9"), RegexOptions.None, TimeSpan.FromSeconds(5)) : imzali;
                // The tampered text is checked without a time stamp requirement; here a result of
                // valid means the change went unnoticed.
                var reddedilmis = ImzaDogrulayici.Dogrula(degistirilmis, false);
                Console.WriteLine($"  Kurcalama testi ({tur}): {(reddedilmis.Gecerli ? "BAŞARISIZ – değişiklik fark edilmedi" : "başarılı – değişiklik yakalandı")}");
                if (reddedilmis.Gecerli) hata++;
            }
        }

        // Paketleme
        var paketler = Paketleyici.Paketle(hedefKlasor, hazir, Profil.Aktif.KebirBeratTekBasinaIlkDonem);
        // Lists every zip now in the folder next to the subset that `Paketle` returned for sending
        // to GİB.
        Console.WriteLine("  Paketler: " + string.Join(", ", Directory.GetFiles(hedefKlasor, "*.zip").Select(Path.GetFileName)));
        Console.WriteLine("  GİB'e gidecek: " + string.Join(", ", paketler.Select(Path.GetFileName)));

        // GİB iletisi: zarf ve imzalama biçimini dene
        try
        {
            // Builds a signed `getBatchStatus` envelope whose body holds a `paketID` element with
            // the text TEST. Any exception while building it is caught and counts as one failure.
            var zarf = new GibIstemci(imzaci).Zarf("getBatchStatus", e => e.AppendChild(e.OwnerDocument!.CreateElement("paketID")).InnerText = "TEST");
            Console.WriteLine($"  GİB WS-Security iletisi: oluşturuldu ve doğrulandı ({zarf.OuterXml.Length} bayt)");
        }
        catch (Exception e) { Console.WriteLine("  GİB WS-Security iletisi: HATA " + e.Message); hata++; }

        // Eski işaret dosyalarının gönderim kaydına taşınması
        var isaret = Path.Combine(hedefKlasor, Path.GetFileName(paketler[0]) + ".gibpaket");
        // Writes an old-style marker named after the first package. The package list must not be
        // empty, or `paketler[0]` throws. `EskiIsaretleriTasi` is expected to remove the marker
        // and record that package as sent.
        File.WriteAllText(isaret, "test");
        GibKayit.EskiIsaretleriTasi(hedefKlasor);
        // Counts only files, so the `onkontrol` subfolder created later would not change this
        // number.
        var dosyaSayisi = Directory.GetFiles(hedefKlasor).Length;
        // Two files per entry in `hazir` plus seven more. With K, KB, Y, YB and DR that is 5 × 2 +
        // 7 = 17, and the printed alternative adds four for GİB berat files.
        var beklenen = hazir.Count * 2 + 3 + 4;
        Console.WriteLine($"  Klasör: {dosyaSayisi} dosya (beklenen {beklenen}; GİB beratlarıyla {beklenen + 4}), " +
                          $"eski işaret dosyası {(File.Exists(isaret) ? "KALDI" : "kaldırıldı")}, gönderim kaydı {(GibKayit.GonderildiMi(paketler[0]) ? "taşındı" : "YOK")}");
        // A wrong count, a leftover marker and a missing send record each fail this step, but
        // together they add only one failure.
        if (dosyaSayisi != beklenen || File.Exists(isaret) || !GibKayit.GonderildiMi(paketler[0])) hata++;

        // Berat dönemi tahmini
        var csirket = new (Sirket S, BeratPeriyodu Beklenen)[]
        {
            (OrnekSirket("Anonim Şirketi", null), BeratPeriyodu.Aylik),
            (OrnekSirket("LİMİTED ŞİRKET", null), BeratPeriyodu.Aylik),
            (OrnekSirket("Gerçek Kişi", 12345678901), BeratPeriyodu.UcAylik),
            (OrnekSirket("ŞAHIS İŞLETMESİ", null), BeratPeriyodu.UcAylik),
            (OrnekSirket("Adi Ortaklık", null), BeratPeriyodu.UcAylik),
            (OrnekSirket("Sermayesi Paylara Bölünmüş Komandit", null), BeratPeriyodu.Aylik),
            (OrnekSirket(null, 12345678901), BeratPeriyodu.UcAylik),
            (OrnekSirket(null, null), BeratPeriyodu.Aylik),
        };
        // Each company whose guessed period differs from its expected one adds a failure of its
        // own. The table mixes casing, a missing legal nature and a TCKN-only company.
        var bilinmeyen = csirket.Where(d => BeratDonemi.Tahmin(d.S) != d.Beklenen).ToList();
        Console.WriteLine($"  Berat dönemi tahmini: {csirket.Length - bilinmeyen.Count}/{csirket.Length} doğru; " +
                          $"örnek metin: \"{BeratDonemi.Metin(BeratPeriyodu.UcAylik, true, 8)}\"");
        // Each mismatch is printed with what was guessed; a null legal nature shows as `(boş)`.
        foreach (var d in bilinmeyen) Console.WriteLine($"     ! {d.S.HukukiMahiyet ?? "(boş)"} → {BeratDonemi.Tahmin(d.S)}");
        hata += bilinmeyen.Count;

        // Portal metninden dönem okuma
        var portal = new Sirket(1, 1, "ALFA İNŞAAT", "", "", "1111111111", null);
        // BETA has only a TCKN, so its expected key is that TCKN as text; ALFA and GAMA are keyed
        // by their VKN.
        var portal2 = new Sirket(2, 2, "BETA GIDA", "", "", null, 22222222222);
        var portal3 = new Sirket(3, 3, "GAMA TEKSTİL", "", "", "3333333333", null);
        var portal4 = new Sirket(4, 4, "DELTA", "", "", "4444444444", null);
        // The portal text mixes tab-separated rows with a free-form block in which the GAMA title
        // and `3 AYLIK` sit on separate lines with no identifier. The `11111111110` row matches no
        // company, and DELTA appears nowhere. So exactly three matches are expected.
        var okunan = BeratDonemi.PortalMetnindenOku(
            "VKN/TCKN\tUnvan\tBerat Yükleme Dönemi\n1111111111\tALFA İNŞAAT A.Ş.\tAylık\n" +
            "22222222222\tBETA GIDA\tÜç Aylık\nGama Tekstil Ltd. Şti.\nBerat dönemi:\n3 AYLIK\n" +
            "11111111110\tBAŞKA\t3 Aylık\n", [portal, portal2, portal3, portal4]);
        var da = okunan.Count == 3 && okunan["1111111111"] == BeratPeriyodu.Aylik && okunan["22222222222"] == BeratPeriyodu.UcAylik &&
                 okunan["3333333333"] == BeratPeriyodu.UcAylik;
        Console.WriteLine($"  Portal dönem okuma: {(da ? "doğru" : "HATALI")} ({okunan.Count} eşleşme)");
        if (!da) hata++;

        // Garbebex hata mesajlarının açıklanması
        var fis = OnKontrol.GarbebexHatasiniAcikla(
            "Garbebex defteri oluşturuyor... (00139) nolu fiş(ler) içinde ilgili belge tür , evrak no ve tarihi girilmelidir.");
        // The explanation must name the fiş number, taken from `(00139)`, and talk about the
        // document type.
        var da2 = fis.Contains("Fiş no: 00139") && fis.Contains("belge türü");
        Console.WriteLine("  Garbebex fiş hatası açıklaması: " + (da2 ? "doğru" : "HATALI"));
        if (!da2) hata++;
        var cok = OnKontrol.GarbebexHatasiniAcikla(
            "Garbebex defteri oluşturuyor... 00174, 00175 nolu fiş(ler)de birden fazla belge mevcut.");
        // Two fiş numbers in one message must come out as one comma-separated list.
        var da3 = cok.Contains("Fiş no: 00174, 00175") && cok.Contains("birden fazla belge bilgisi");
        Console.WriteLine("  Garbebex 'birden fazla belge' açıklaması: " + (da3 ? "doğru" : "HATALI"));
        if (!da3) hata++;
        // Aynı hata tekrarlanınca açıklamada bir kez geçmeli
        var ayni = "00348 nolu fiş içinde GP belge türünün tanımı yok.";
        // The same line is repeated six times, and the explanation must contain the raw message
        // text exactly once while still naming fiş 00348 and the quoted type `"GP"`.
        var tekli = OnKontrol.GarbebexHatasiniAcikla(string.Join("\n", Enumerable.Repeat(ayni, 6)));
        var da4 = Regex.Matches(tekli, "GP belge türünün tanımı yok").Count == 1 &&
                  tekli.Contains("Fiş no: 00348") && tekli.Contains("\"GP\" belge türü") &&
                  tekli.Contains("tanımlarında yok");
        Console.WriteLine("  Garbebex 'belge türü tanımı yok' açıklaması (tekrarsız): " + (da4 ? "doğru" : "HATALI"));
        if (!da4) hata++;

        // Garbebex durum mesajından hata tanıma
        var durumHata = GarbebexIstemci.HataMesajiMi("00174 nolu fiş(ler)de birden fazla belge mevcut.") &&
                        GarbebexIstemci.HataMesajiMi("(00308), (00309) nolu fiş(ler) içinde ilgili belge tür , evrak no ve tarihi girilmelidir.") &&
                        !GarbebexIstemci.HataMesajiMi("İşleminiz devam ediyor") && !GarbebexIstemci.HataMesajiMi("");
        // Both error formats must be recognized, while a progress message and an empty string must
        // not count as errors.
        Console.WriteLine("  Garbebex durum mesajından hata tanıma: " + (durumHata ? "doğru" : "HATALI"));
        if (!durumHata) hata++;

        // Garbebex XML doğrulama hatasının özeti
        var xb = OnKontrol.HataOzeti("Hata. \n    1: gl-cor:entryHeader elemanı en az iki gl-cor:entryDetail elemanı içermelidir.\n  (Fiş No: 00013 Fiş Tarihi: 2026-01-07) \n    2: gl-bus:totalDebit elemanının değeri gl-bus:totalCredit elemanının değerine eşit olmalıdır.\n  (Fiş No: 00013 Fiş Tarihi: 2026-01-07)  (Garbebex hata kodu: 900)");
        // Two numbered rule violations for the same fiş must merge into one line. The date
        // 2026-01-07 is rewritten as 07.01.2026, and each rule becomes a short phrase joined by a
        // comma.
        var da5 = xb.StartsWith("Fiş 00013 (07.01.2026): fişte en az iki satır olmalı (tek satırlı fiş), borç ve alacak toplamı eşit değil");
        Console.WriteLine("  Garbebex XML doğrulama hatası özeti: " + (da5 ? "doğru" : "HATALI: " + xb));
        if (!da5) hata++;
        var s7 = new Sirket(1, 1, "A", "01/01/2026", "31/12/2026", "2020683610", null);
        // Three orphan months, listed 9, 8, 7. In the checks below, no selection or the leading
        // pair 9 and 8 is accepted (null). Month 7 alone, or 9 with 7 while skipping 8, returns a
        // non-null result.
        var sahipsiz = new List<AnaForm.SahipsizAy>
        {
            new(s7, 9, 1, "", false), new(s7, 8, 1, "", false), new(s7, 7, 1, "", false),
        };
        // `Yok` is expected only for GİB code 304, whether given as a status or inside an error
        // text as `[304]`. Codes 0, -2 and 305, a -1 deletion reason and an HTTP 500 text all
        // yield false.
        var da6 =
            AnaForm.GibYokMu(new GibDurum(304, "paket bulunamadı"), null).Yok &&
            AnaForm.GibYokMu(null, "GİB hatası [304]: bulunamadı").Yok &&
            !AnaForm.GibYokMu(new GibDurum(0, ""), null).Yok &&
            !AnaForm.GibYokMu(new GibDurum(-2, ""), null).Yok &&
            !AnaForm.GibYokMu(new GibDurum(305, "yetki"), null).Yok &&
            !AnaForm.GibYokMu(new GibDurum(-1, "Mükellefin silme gerekçesi"), null).Yok &&
            // HTTP 500 geçici sunucu hatası: paket yok sayılmaz
            !AnaForm.GibYokMu(null, "GİB HTTP 500 döndü.").Yok &&
            AnaForm.SecimKesintisizMi(sahipsiz, new List<AnaForm.SahipsizAy> { sahipsiz[0], sahipsiz[1] }) is null &&
            AnaForm.SecimKesintisizMi(sahipsiz, new List<AnaForm.SahipsizAy>()) is null &&
            AnaForm.SecimKesintisizMi(sahipsiz, new List<AnaForm.SahipsizAy> { sahipsiz[2] }) is not null &&
            AnaForm.SecimKesintisizMi(sahipsiz, new List<AnaForm.SahipsizAy> { sahipsiz[0], sahipsiz[2] }) is not null;
        Console.WriteLine("  Sahipsiz defter silme koşulları: " + (da6 ? "doğru" : "HATALI"));
        if (!da6) hata++;

        // Reddedilen ayın silinebilirliği
        var da7 = AnaForm.GibSilinebilir(new GibDurum(-1,
            "Bir onceki doneme ait yuklenmis yevmiye berati bulunmamaktadir"), null) is (true, true, _) &&
            AnaForm.GibSilinebilir(new GibDurum(304, "paket bulunamadı"), null) is (true, false, _) &&
            !AnaForm.GibSilinebilir(new GibDurum(0, ""), null).Silinebilir &&
            !AnaForm.GibSilinebilir(new GibDurum(-2, ""), null).Silinebilir &&
            !AnaForm.GibSilinebilir(new GibDurum(305, "yetki"), null).Silinebilir &&
            !AnaForm.GibSilinebilir(null, "GİB servisi şu an yanıt vermiyor (HTTP 502, geçici sunucu hatası)").Silinebilir;
        // Reddedilen ayın klasörü arşive taşınmalı
        var sp = Path.Combine(Path.GetTempPath(), "edk-arsiv-test-" + Guid.NewGuid().ToString("N")[..8]);
        // The company's period is in 2099 and its output root is a fresh temp folder, so the
        // archive test works on its own files only.
        var sirket = new Sirket(7, 7, "TEST", "01/01/2099", "31/12/2099", "9999999999", null);
        var ayars = new Ayarlar { CiktiKlasoru = sp };
        var ayKl = DefterIsleyici.AyKlasoru(sp, sirket, 2099, 1);
        Directory.CreateDirectory(ayKl);
        var icd = Path.Combine(ayKl, "9999999999-209901-YB-000000.xml");
        File.WriteAllText(icd, "x");
        // The file is made read-only so archiving has to move a month folder that holds a
        // read-only file.
        File.SetAttributes(icd, FileAttributes.ReadOnly);
        // `AyiArsivle` is expected to move the month folder under `_arsiv` and the company's VKN
        // and return the new path. The checks confirm that the old folder is gone and the file
        // arrived.
        var arsivYol = AnaForm.AyiArsivle(ayars, sirket, 2099, 1);
        var da8 = arsivYol != null && !Directory.Exists(ayKl) &&
                  File.Exists(Path.Combine(arsivYol, "9999999999-209901-YB-000000.xml")) &&
                  arsivYol.Contains(Path.Combine("_arsiv", "9999999999"));
        // Cleanup errors are ignored so they cannot change the result.
        try { Directory.Delete(sp, true); } catch { /* ignore */ }
        // The deletability and archive results are reported together. `GibSilinebilir` must give
        // (true, true) for the previous-period-berat rejection and (true, false) for code 304. It
        // must not allow deletion for 0, -2, 305 or a temporary HTTP 502.
        Console.WriteLine("  Reddedilen ayı silme ve klasörü arşivleme: " + (da7 && da8 ? "doğru" : "HATALI"));
        if (!(da7 && da8)) hata++;
        // Both flags false must give null. The first flag alone must produce the "imzalanmış
        // görünüyor" text, and both flags with count 2 must mention GİB approval and the number of
        // files.
        var da9 =
            AnaForm.GarbebexKlasorTutarsizligi(false, false, 0) is null &&
            AnaForm.GarbebexKlasorTutarsizligi(true, false, 0).Contains("imzalanmış görünüyor") &&
            AnaForm.GarbebexKlasorTutarsizligi(true, true, 2) is string t2 &&
            t2.Contains("GİB onaylı") && t2.Contains("2 dosya");
        Console.WriteLine("  Garbebex kaydı ile klasör karşılaştırması: " + (da9 ? "doğru" : "HATALI"));
        if (!da9) hata++;
        // `SiraReddi` must recognize the previous-period-berat rejection in both ASCII and Turkish
        // spelling, and reject other messages. Sorting by `GonderimSirasi` and taking the third
        // dash-separated part must give KB, YB, DR.
        var da10 =
            AnaForm.SiraReddi("[1] Paket işlenirken hata oluştu. HATA : Bir onceki doneme ait yuklenmis yevmiye berati bulunmamaktadir. Önceki doneme ait beratlari basarili bir sekilde yuklemeden bir sonraki doneme ait paketleri yukleyemezsiniz.") &&
            AnaForm.SiraReddi("Bir önceki döneme ait yüklenmiş kebir beratı bulunmamaktadır") &&
            !AnaForm.SiraReddi("[1] Paket işlenirken hata oluştu. Mükellefin silme gerekçesi: hatalı") &&
            !AnaForm.SiraReddi("İmza doğrulanamadı") &&
            string.Join(",", new[] { "12345678950-202604-DR-000000.zip", "12345678950-202604-YB-000001.zip", "12345678950-202604-KB-000001.zip" }
                .OrderBy(AnaForm.GonderimSirasi).Select(f => f.Split('-')[2])) == "KB,YB,DR";
        Console.WriteLine("  GİB sıra reddi tanıma ve gönderim sırası: " + (da10 ? "doğru" : "HATALI"));
        if (!da10) hata++;
        var s8 = new Sirket(1, 1, "S", "01/01/2026", "31/12/2026", "5040073803", 12345678950L, HukukiMahiyet: "11");
        var s9 = new Sirket(2, 2, "K", "01/01/2026", "31/12/2026", "2020683610", 2020683610, HukukiMahiyet: "15");
        // `s8` is expected to resolve to its TCKN and `s9` to its VKN text, although both
        // companies carry both numbers.
        var da11 = s8.Kimlik == "12345678950" && s9.Kimlik == "2020683610";
        var te = Path.Combine(Path.GetTempPath(), "edk-kimlik-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Başka kimliğe ait defter bu şirketin klasörüne yazılmamalı
            DefterIsleyici.KimlikDenetle(s9, "5040073803-202609-Y-000001", te);
            da11 = false;
        }
        catch (TaltaVik.Core.EDefterHatasi) { da11 &= !Directory.Exists(te); }
        // A name matching the company's own TCKN must pass, and the target folder must exist
        // afterwards.
        DefterIsleyici.KimlikDenetle(s8, "12345678950-202609-Y-000001", te);
        da11 &= Directory.Exists(te);
        try { Directory.Delete(te); } catch { /* ignore */ }
        Console.WriteLine("  Klasör kimliği (VKN/TCKN) ve yanlış klasöre yazma koruması: " + (da11 ? "doğru" : "HATALI"));
        if (!da11) hata++;
        // Each call gets KB and YB query results as (package name, status, error text) plus a
        // flag.
        var g1 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202607-KB-000000", GibKod(0), null), ("1-202607-YB-000000", GibKod(0), null) }, false);
        var g2 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202607-KB-000000", GibKod(-1, "Paket bulunamadı"), null), ("1-202607-YB-000000", GibKod(-1, "Paket bulunamadı"), null) }, true);
        var g3 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202607-KB-000000", GibKod(-1), null), ("1-202607-YB-000000", GibKod(-1), null) }, false);
        var g4 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202607-KB-000000", GibKod(0), null), ("1-202607-YB-000000", GibKod(-1), null) }, false);
        var g5 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202601-KB-000000", GibKod(-1), null), ("1-202601-YB-000000", GibKod(304), null) }, false);
        var g6 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202607-KB-000000", GibKod(-1, "Mükellefin silme gerekçesi"), null), ("1-202607-YB-000000", GibKod(304), null) }, false);
        var g7 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202607-KB-000000", GibKod(305), null), ("1-202607-YB-000000", GibKod(305), null) }, false);
        var g8 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202607-KB-000000", GibKod(-2), null), ("1-202607-YB-000000", GibKod(0), null) }, true);
        var g9 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202607-KB-000000", null, "bağlantı yok"), ("1-202607-YB-000000", null, "bağlantı yok") }, true);
        // Expected outcomes: both codes 0 pass with a second result; "Paket bulunamadı" with the
        // flag set is stuck; bare -1 passes marked ○; KB approved but YB -1 is stuck with "YB
        // yok"; the 202601 pair is stuck as rejected; a deletion reason is stuck as deleted; both
        // 305 pass marked ◇; -2 with 0 passes; connection errors start with ?.
        var da12 =
            g1.Item1.Sonuc == AnaForm.KSonuc.Gecti && g1.Item2 != null &&
            g2.Item1.Sonuc == AnaForm.KSonuc.Takildi && g2.Item1.Durum.Contains("Paket bulunamadı") &&
            g3.Item1.Sonuc == AnaForm.KSonuc.Gecti && g3.Item1.Durum.StartsWith("○") &&
            g4.Item1.Sonuc == AnaForm.KSonuc.Takildi && g4.Item1.Durum.Contains("YB yok") &&
            g5.Item1.Sonuc == AnaForm.KSonuc.Takildi && g5.Item1.Durum.Contains("reddetti") &&
            g6.Item1.Sonuc == AnaForm.KSonuc.Takildi && g6.Item1.Durum.Contains("silinmiş") &&
            g7.Item1.Sonuc == AnaForm.KSonuc.Gecti && g7.Item1.Durum.StartsWith("◇") &&
            g8.Item1.Sonuc == AnaForm.KSonuc.Gecti &&
            g9.Item1.Durum.StartsWith("?");
        Console.WriteLine("  GİB 'var mı' yorumu: " + (da12 ? "doğru" : "HATALI"));
        if (!da12) hata++;

        // HTTP 502 + HTML gövdesi: paket yok sayılmamalı
        var htmlYanit = "<html>\r\n<head><title>502 Bad Gateway</title></head>\r\n<body><center><h1>502 Bad Gateway</h1></center><hr><center>nginx</center></body></html>";
        // For non-XML bodies, the HTML markup must be stripped, leaving readable text such as the
        // status code or the heading.
        var html1 = GibIstemci.XmlOlmayanYanit(502, htmlYanit);
        var html2 = GibIstemci.XmlOlmayanYanit(500, "<html><body><h1>Internal error</h1></body></html>");
        var g10 = AnaForm.GibYorumla(new List<(string, GibDurum?, string?)>
            { ("1-202605-KB-000000", GibKod(0), null), ("1-202605-YB-000000", null, html1) }, true);
        // Both HTML errors must count as temporary while `[304]` must not. A YB query that failed
        // this way must report that GİB could not be asked, not that the package is missing.
        var da13 = !html1.Contains('<') && html1.Contains("502") &&
                   !html2.Contains('<') && html2.Contains("Internal error") &&
                   AnaForm.GeciciGibHatasi(html1) && AnaForm.GeciciGibHatasi(html2) &&
                   !AnaForm.GeciciGibHatasi("[304] paket bulunamadı") &&
                   g10.Item1.Durum.StartsWith("? GİB'e sorulamadı (YB)") && !g10.Item1.Durum.Contains("yok (");
        Console.WriteLine("  GİB geçici hata (502) 'paket yok' sayılmıyor: " + (da13 ? "doğru" : "HATALI"));
        if (!da13) hata++;

        // Ay ortasında başlayan / biten mali dönemler
        var ciz = new Sirket(9, 9, "YENİ ŞAHIS", "16/06/2025", "31/12/2025", null, 11111111111);
        var biten = new Sirket(9, 9, "TASFİYE", "01/01/2026", "20/09/2026", null, 11111111111);
        // With a period starting 16/06/2025, May is out while June, which is only partly covered,
        // and December are in. January 2026 is out. The period ending 20/09/2026 keeps September
        // and drops October. Empty grid cells are blank before the period and `·` inside it.
        var da14 = !OnKontrol.AyDonemde(ciz, 2025, 5) && OnKontrol.AyDonemde(ciz, 2025, 6) && OnKontrol.AyDonemde(ciz, 2025, 12) &&
                   !OnKontrol.AyDonemde(ciz, 2026, 1) &&
                   OnKontrol.AyDonemde(biten, 2026, 9) && !OnKontrol.AyDonemde(biten, 2026, 10) &&
                   AnaForm.BosHucreOf(ciz, 2025, 3).Harf == "" && AnaForm.BosHucreOf(ciz, 2025, 6).Harf == "·";
        Console.WriteLine("  Ay ortasında başlayan / biten mali dönem: " + (da14 ? "doğru" : "HATALI"));
        if (!da14) hata++;

        // Notta GİB'in reddi defter notundan önce gelmeli
        var sin = AnaForm.Sinifla(new AnaForm.KSatir(ciz, 6)
        {
            Asamalar =
            {
                new("1. Garbebex Hazırlık", "✔ Garbebex'da defter oluşturulmuş", AnaForm.KSonuc.Gecti),
                new("2. Defter Oluştur", "✖ Garbebex'da bu ay imzalanmış görünüyor ama imzalı defter klasörü yok.", AnaForm.KSonuc.Takildi),
                new("GİB Portal",
                    "✖ GİB reddetti (KB): Bir onceki doneme ait yuklenmis yevmiye berati bulunmamaktadir",
                    AnaForm.KSonuc.Takildi),
            },
        });
        // The GİB rejection must lead the note, and the defter stage's message must follow after
        // "ayrıca Defter:" without its leading ✖ mark.
        var da15 = sin.Metin != null && sin.Metin.StartsWith("GİB reddetti") &&
                   sin.Metin.Contains("ayrıca Defter: Garbebex'da bu ay imzalanmış");
        Console.WriteLine("  Notta GİB reddi önce gösteriliyor: " + (da15 ? "doğru" : "HATALI"));
        if (!da15) hata++;

        // GİB paket sorgusu: paket adları ve durum yorumu
        var adlar = AnaForm.PaketAdlari("11111111111", new DateTime(2024, 12, 5), new DateTime(2025, 6, 1),
            AnaForm.ParcaNolari("000000, 1"), ["KB", "YB"]);
        // December 2024 through June 2025 is 7 months; times 2 types and 2 parts ("000000" and "1"
        // padded to "000001") this gives 28 names. They are ordered by month, then type, then
        // part, so index 3 is the first month's YB-000001.
        var da16 = adlar.Count == 28 && adlar[0] == "11111111111-202412-KB-000000" &&
                   adlar[3] == "11111111111-202412-YB-000001" && adlar[^1] == "11111111111-202506-YB-000001" &&
                   AnaForm.PaketDurumu(GibKod(0), null).Item1 == AnaForm.PaketSonuc.Onayli &&
                   AnaForm.PaketDurumu(GibKod(304), null).Item1 == AnaForm.PaketSonuc.Yok &&
                   AnaForm.PaketDurumu(null, "GİB hatası [304]: paket bulunamadı").Item1 == AnaForm.PaketSonuc.Yok &&
                   AnaForm.PaketDurumu(GibKod(-1), null).Item1 == AnaForm.PaketSonuc.Red &&
                   AnaForm.PaketDurumu(null, html1).Item1 == AnaForm.PaketSonuc.Bilinmiyor;
        Console.WriteLine("  GİB paket sorgusu (adlar ve durum yorumu): " + (da16 ? "doğru" : "HATALI"));
        if (!da16) hata++;

        // Gönderim ön kontrolü: sağlam ve bozuk zip
        var onKontrolKlasoru = Path.Combine(hedefKlasor, "onkontrol");
        Directory.CreateDirectory(onKontrolKlasoru);
        // A real zip with one entry, which should draw at most a warning.
        var kbZip = Path.Combine(onKontrolKlasoru, "1111111111-202607-KB-000001.zip");
        using (var z = System.IO.Compression.ZipFile.Open(kbZip, System.IO.Compression.ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("a.xml").Open())) w.Write("<a/>");
        // A file with a zip name but plain-text content, which must be blocked.
        var bozukZip = Path.Combine(onKontrolKlasoru, "1111111111-202608-KB-000001.zip");
        File.WriteAllText(bozukZip, "zip değil");
        var on = OnKontrol.Gonderim(new[] { kbZip, bozukZip });
        var da17 = on.Any(b => b.Anahtar == kbZip && b.Seviye == KontrolSeviye.Uyari) &&
                   on.Any(b => b.Anahtar == bozukZip && b.Seviye == KontrolSeviye.Engel) &&
                   !on.Any(b => b.Anahtar == kbZip && b.Seviye == KontrolSeviye.Engel);
        Console.WriteLine("  Gönderim ön kontrolü: " + (da17 ? "doğru" : "HATALI"));
        if (!da17) hata++;
        // The pre-check folder itself must be writable; any blocking finding fails this step.
        if (OnKontrol.Klasor(onKontrolKlasoru).Any(b => b.Seviye == KontrolSeviye.Engel))
        { Console.WriteLine("  Klasör yazma kontrolü HATALI"); hata++; }

        // İmza oturumu: test imzası, kapatıp yeniden kullanım
        var oturum = new TaltaVik.Imza.OturumImzaci(new TestImzaci(ec));
        // The session checks are recorded here, and the result is added to the counter only near
        // the end.
        bool da18;
        try
        {
            // A test signature, then `Dispose`, then another test signature: the session must
            // still work after disposal and not be flagged invalid.
            oturum.ImzaTesti();
            oturum.Dispose();
            oturum.ImzaTesti();
            da18 = !oturum.Gecersiz;
        }
        catch (Exception ex) { Console.WriteLine("     ! " + ex.Message); da18 = false; }
        // Called after the try block, whether or not the checks above threw.
        oturum.Kapat();
        Console.WriteLine("  Tek PIN'lik imza oturumu (test imzası + yeniden kullanım): " + (da18 ? "doğru" : "HATALI"));

        // GİB beratları varsa Garbebex'ya yazılacak değerleri hesapla
        if (Directory.GetFiles(kaynakKlasor, "GIB-*-KB-*.xml").Length > 0)
        {
            // Runs only when GİB berat files are present. The sequence number is the last
            // dash-separated part of the first K file's name. The source folder's own name must be
            // an integer period, such as `7` for `ornek/7/`; `TrimEnd` removes a trailing
            // separator so `GetFileName` returns that folder name.
            var kAdiParcalari = Path.GetFileNameWithoutExtension(Directory.GetFiles(kaynakKlasor, "*-K-*.xml")[0]).Split('-');
            var siraNo = kAdiParcalari[^1];
            var donem = int.Parse(Path.GetFileName(Path.GetFullPath(kaynakKlasor).TrimEnd(Path.DirectorySeparatorChar, '/')));
            var beratNotlari = new List<string>();
            try
            {
                // With year 2026, exactly nine values with no berat notes are expected, each
                // longer than 20 characters. Only `EDefterHatasi` is caught and counted as a
                // failure.
                var degerler = GarbebexYazici.Hesapla(kaynakKlasor, [new DefterNo(0, 0, donem, long.Parse(siraNo), "", "", null)], 2026, donem, beratNotlari);
                var dogru = degerler.Count == 9 && beratNotlari.Count == 0 && degerler.All(x => x.Deger.Length > 20);
                Console.WriteLine($"  Garbebex'ya yazılacak değerler: {degerler.Count} ({string.Join(",", degerler.Select(x => x.Tip))}) " +
                                  $"{(dogru ? "doğru" : "HATALI " + string.Join("; ", beratNotlari))}");
                if (!dogru) hata++;
            }
            catch (TaltaVik.Core.EDefterHatasi ex)
            {
                Console.WriteLine("  Garbebex'ya yazılacak değerler HATALI: " + ex.Message);
                hata++;
            }
        }
        if (!da18) hata++;
        // Prints the total and turns the counter into the exit code.
        Console.WriteLine(hata == 0 ? "SONUÇ: TÜM TESTLER GEÇTİ" : $"SONUÇ: {hata} TEST BAŞARISIZ");
        return hata == 0 ? 0 : 1;
    }
}
