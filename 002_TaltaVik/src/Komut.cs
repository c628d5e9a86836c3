/*
 * Runs one command-line mode chosen by the first argument and returns that mode's process exit
 * code, where 0 means success, 1 means the check found a problem and 2 means an unknown command.
 * Most modes load the saved settings, build an accounting service client from the bundled WSDL
 * contract and log in with the stored credentials for a given year and month. The companies
 * returned by that login then drive per-company and per-month calls for ledger parts and
 * summaries. Other modes draw hidden windows to image files, manage the licence through
 * LisansYoneticisi, or check ledger files against signature, XSD and Schematron rules.
 */
namespace TaltaVik;

using System.Text;
using TaltaVik.Arayuz;
using TaltaVik.Core;
using TaltaVik.Defter;
using TaltaVik.Lisans;
using TaltaVik.Servis;

/// <summary>
/// Stateless dispatcher: each case reads its own positional arguments from args and shares nothing
/// with the other cases except the Kisa helper.
/// </summary>
public static class Komut
{
    /// <summary>
    /// Komut satırı araç modları; dönüş değeri sürecin çıkış kodudur.
    /// </summary>
    public static async Task<int> Calistir(string[] args)
    {
        // Each case indexes args directly by position, so every mode expects its arguments in a
        // fixed order after the command name in args[0].
        switch (args[0])
        {
            case "--oz-test":
                {
                    // The "--ec" flag may appear anywhere; it is turned into a boolean and removed
                    // so that it does not shift the positional arguments.
                    var ec = args.Contains("--ec");
                    // Skip(1) drops the command name, so t[0] and t[1] are required and t[2] is
                    // optional and passed as null when absent.
                    var t = args.Skip(1).Where(a => a != "--ec").ToArray();
                    return await OzTest.Calistir(t[0], t[1], t.Length > 2 ? t[2] : null, ec);
                }

            case "--garbebex-ozet-karsilastir":
                {
                    // Arguments are the ledger file, the year and the month.
                    var dosya = args[1];
                    int yil = int.Parse(args[2]), ay = int.Parse(args[3]);
                    var ayar = Ayarlar.Yukle();
                    var istemci = new GarbebexIstemci(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
                    var giris = await istemci.Giris(ayar.MusteriNo, ayar.KullaniciAdi, ayar.Parola, yil, ay);
                    // The company identifier is the name of the folder two levels above the file.
                    // For example, a path of out\ABC\m01\defter.xml gives the folder out\ABC\m01,
                    // then its parent out\ABC, then the name ABC. The trailing separator is
                    // trimmed first so that a path ending in a slash still resolves to the same
                    // levels.
                    var kimlik = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(dosya).TrimEnd('/', '\\'))))!;
                    var sirket = giris.Sirketler.FirstOrDefault(x => x.Kimlik == kimlik) ?? throw new EDefterHatasi($"{kimlik} Garbebex listesinde yok.");

                    var parcalar = await istemci.AyinParcalari(sirket.DonemId, yil, ay);
                    Console.WriteLine($"  Garbebex parçaları: {string.Join(", ", parcalar.Select(x => $"part {x.PartNo} sıra {x.SiraNo}"))}");

                    var uyarilar = new List<string>();
                    // The warning list is passed in empty and filled by Hesapla; the warnings are
                    // printed before the per-summary comparison.
                    var oz = GarbebexYazici.Hesapla(dosya, parcalar, yil, ay, uyarilar);
                    foreach (var u in uyarilar) Console.WriteLine($"  uyarı: {u}");
                    int esit = 0, farkli = 0, bos = 0;
                    foreach (var o in oz)
                    {
                        // One service call per locally computed summary, made in sequence.
                        var garbebex = await istemci.Ozet(sirket.DonemId, o.Okuma, o.Tip);
                        // Whitespace-only or missing service values count as blank, not as a
                        // mismatch. An exact match is EŞİT. A match only after trimming both sides
                        // is still counted as equal but labelled separately.
                        var d = string.IsNullOrWhiteSpace(garbebex) ? "Garbebex'da boş"
                              : garbebex == o.Deger ? "EŞİT"
                              : garbebex.Trim() == o.Deger.Trim() ? "EŞİT (kenar boşluğu farklı)"
                              : "FARKLI";
                        // StartsWith covers both equal labels, so the equal count includes the
                        // whitespace-only differences.
                        if (d.StartsWith("EŞİT")) esit++; else if (d == "FARKLI") farkli++; else bos++;
                        Console.WriteLine($"  {o.Tip,-3} parça {o.PartNo}: {d}  ({o.Kaynak}; bizim {Kisa(o.Deger)}, Garbebex {Kisa(garbebex)})");
                    }
                    Console.WriteLine($"SONUÇ: {esit} eşit, {farkli} farklı, {bos} Garbebex'da boş");
                    // Only real mismatches fail the run; summaries that are blank on the service
                    // side do not change the exit code.
                    return farkli == 0 ? 0 : 1;
                }

            case "--ekran":
                // Ana pencerenin ekran görüntüsü.
                ApplicationConfiguration.Initialize();
                // The form is placed far off-screen at -5000,-5000 and kept out of the taskbar, so
                // it can render without appearing in front of the user.
                using (var ekran = new AnaForm { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-5000, -5000), ShowInTaskbar = false })
                {
                    // Disarda konumla: ekran goruntusu alirken hicbir sey odagi calmasin
                    ekran.Opacity = 0;
                    ekran.Show();
                    // Pumping messages for about 1.5 seconds (30 × 50 ms) lets layout and any
                    // deferred painting finish before the capture.
                    for (int i = 0; i < 30; i++) { Application.DoEvents(); Thread.Sleep(50); }
                    // Opacity is restored before drawing here; the other screenshot modes leave it
                    // at 0.
                    ekran.Opacity = 1;
                    var goruntu = new Bitmap(ekran.Width, ekran.Height);
                    ekran.DrawToBitmapTam(goruntu, new System.Drawing.Rectangle(0, 0, ekran.Width, ekran.Height));
                    // args[1] is the output image path; the encoder comes from the file extension.
                    goruntu.Save(args[1]);
                    return 0;
                }

            case "--ekran-lisans":
                // Engelleme ekranı: lisansı olmayan açılışta ne gözüküyor.
                ApplicationConfiguration.Initialize();
                // The font is passed to the constructor; this mode pumps messages for a shorter
                // time, 10 × 30 ms ≈ 300 ms.
                using (var lisansFormu = new LisansForm(new System.Drawing.Font("Segoe UI", 9.5f)))
                {
                    // Dışarda konumla
                    lisansFormu.StartPosition = FormStartPosition.Manual;
                    lisansFormu.Location = new System.Drawing.Point(-5000, -5000);
                    lisansFormu.ShowInTaskbar = false;
                    lisansFormu.Show();
                    for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(30); }
                    var goruntu = new Bitmap(lisansFormu.Width, lisansFormu.Height);
                    lisansFormu.DrawToBitmapTam(goruntu, new System.Drawing.Rectangle(0, 0, lisansFormu.Width, lisansFormu.Height));
                    goruntu.Save(args[1]);
                    return 0;
                }

            case "--ekran-ana":
                // --bagli verilirse gercek baglanti denenir, yoksa ornek veri gosterilir
                ApplicationConfiguration.Initialize();
                using (var ana = new AnaForm { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-5000, -5000), ShowInTaskbar = false, Opacity = 0 })
                {
                    ana.Show();
                    // args[1] is the image path, so the optional flag is read from args[2].
                    if (args.Length > 2 && args[2] == "--bagli")
                    {
                        // The connection attempt runs on this UI thread.
                        var gorev = ana.BaglanDene();
                        // The task is polled while pumping messages instead of being blocked on,
                        // so work it posts back to this thread's message queue can still run.
                        while (!gorev.IsCompleted) { Application.DoEvents(); Thread.Sleep(50); }
                    }
                    else { ana.OrnekGoster(); }
                    // Extra pumping after either branch lets the loaded or sample data finish
                    // painting before the capture.
                    for (int i = 0; i < 30; i++) { Application.DoEvents(); Thread.Sleep(50); }
                    var goruntu = new Bitmap(ana.Width, ana.Height);
                    ana.DrawToBitmapTam(goruntu, new System.Drawing.Rectangle(0, 0, ana.Width, ana.Height));
                    goruntu.Save(args[1]);
                    return 0;
                }

            case "--ekran-secenek":
            {
                // Seçenek penceresi
                ApplicationConfiguration.Initialize();
                // The form is built by a static factory; its three out values are not needed for a
                // screenshot and are discarded.
                using var secenek = AnaForm.SecenekFormu(
                    new System.Drawing.Font("Segoe UI", 9.75f),
                    out _, out _, out _);
                secenek.StartPosition = FormStartPosition.Manual;
                secenek.Location = new System.Drawing.Point(-5000, -5000);
                secenek.Opacity = 0;
                secenek.Show();
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
                var goruntu = new Bitmap(secenek.Width, secenek.Height);
                secenek.DrawToBitmapTam(goruntu, new System.Drawing.Rectangle(0, 0, secenek.Width, secenek.Height));
                goruntu.Save(args[1]);
                return 0;
            }

            case "--ekran-takip":
            {
                // Takip raporu tablosu: ekran goruntusu + metin/PDF ciktisi
                ApplicationConfiguration.Initialize();
                // The report is built from sample rows, so no service login is needed in this
                // mode.
                var takip = AnaForm.TakipOlustur(AnaForm.TakipOrnegi(), 2026);
                // The click handler is a no-op because the form is never interacted with.
                using var formTakip = AnaForm.TakipFormu(takip, new System.Drawing.Font("Segoe UI", 9.75f), (_, _) => { });
                formTakip.StartPosition = FormStartPosition.Manual;
                formTakip.Location = new System.Drawing.Point(-5000, -5000);
                formTakip.Opacity = 0;
                formTakip.ShowInTaskbar = false;
                formTakip.Show();
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
                var goruntu = new Bitmap(formTakip.Width, formTakip.Height);
                formTakip.DrawToBitmapTam(goruntu, new System.Drawing.Rectangle(0, 0, formTakip.Width, formTakip.Height));
                goruntu.Save(args[1]);
                // After the image, the same report is also printed as text.
                Console.WriteLine(AnaForm.TakipMetni(takip));
                // Optional outputs are chosen by argument count: args[2] is a PDF path, args[3] an
                // xlsx path, and args[4] is passed as TakipPdf's second argument with an empty
                // first argument.
                // The xlsx is written first, so a missing PDF printer (TakipPdf's own check) does not lose it.
                if (args.Length > 3) AnaForm.TakipXlsx(takip, args[3]);
                if (args.Length > 2) AnaForm.TakipPdf(takip, args[2], null);
                if (args.Length > 4) AnaForm.TakipPdf(takip, "", args[4]);
                return 0;
            }

            case "--on-kontrol":
                // Ön kontrol: defter oluşturma / hazırlama bulguları.
                // Örnek:
                //   TaltaVik.exe --on-kontrol Adlar 2026 1 2 3
                {
                    // args[1] is either an exact company identifier or part of a company's short
                    // name; the remaining arguments are the year and one or more months.
                    var adVeyaKimlik = args[1];
                    int yil = int.Parse(args[2]);
                    var donemAylari = args.Skip(3).Select(int.Parse).ToList();
                    var ayar = Ayarlar.Yukle();
                    var istemci = new GarbebexIstemci(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
                    // Login uses only the first listed month, so at least one month must be given.
                    var giris = await istemci.Giris(ayar.MusteriNo, ayar.KullaniciAdi, ayar.Parola, yil, donemAylari[0]);
                    // Ad aramasinda buyuk-kucuk harf ayrimi yok
                    var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
                    // Upper-casing with the Turkish culture maps i to İ and ı to I, so a hint
                    // typed in lower case still matches names stored in upper case.
                    var aranan = adVeyaKimlik.ToUpper(tr);
                    var eslesen = giris.Sirketler.Where(x => x.Kimlik == adVeyaKimlik || x.KisaAd.ToUpper(tr).Contains(aranan)).ToList();
                    // Zero or several matches stop the run with exit code 1 after listing the
                    // names, because the checks below need exactly one company.
                    if (eslesen.Count != 1)
                    {
                        Console.WriteLine($"Eşleşen şirket: {eslesen.Count}. {string.Join(", ", eslesen.Select(x => x.KisaAd))}");
                        return 1;
                    }
                    var sirket = eslesen[0];
                    Console.WriteLine($"Şirket: {sirket.KisaAd} ({sirket.Kimlik}), mali dönem {sirket.DonemBas} - {sirket.DonemBit}, hukuki mahiyet: {sirket.HukukiMahiyet ?? "-"}");
                    // The berat period is worked out once per company and printed using the first
                    // listed month.
                    var (beratPeriyodu, otomatik) = BeratDonemi.Belirle(sirket, ayar);
                    Console.WriteLine($"Berat dönemi: {BeratDonemi.Metin(beratPeriyodu, otomatik, donemAylari[0])}");
                    foreach (var ay in donemAylari)
                    {
                        var parcalar = await istemci.AyinParcalari(sirket.DonemId, yil, ay);
                        // -1 marks values that are unknown because the last-part query below
                        // failed.
                        int fisler = -1;
                        int numarasizFisler = -1;
                        string? garbebexHata = null;
                        // Only EDefterHatasi is caught; its message replaces the service message
                        // so that the month is still reported and checked.
                        try
                        {
                            (_, fisler, numarasizFisler, garbebexHata) = await istemci.SonPartBilgi(sirket.DonemId,
                                new DateTime(yil, ay, 1), new DateTime(yil, ay, 1).AddMonths(1).AddDays(-1));
                        }
                        catch (EDefterHatasi e) { garbebexHata = "(son part bilgisi alınamadı: " + e.Message + ")"; }
                        var ayKlasor = DefterIsleyici.AyKlasoru(ayar.CiktiKlasoru, sirket, yil, ay);
                        // A missing month folder counts as zero files.
                        int klasordeki = Directory.Exists(ayKlasor) ? Directory.GetFiles(ayKlasor).Length : 0;
                        // Any file whose name starts with GIB- in the month folder is reported as
                        // a returned berat.
                        bool gibSonuc = Directory.Exists(ayKlasor) && Directory.GetFiles(ayKlasor, "GIB-*").Any();
                        Console.WriteLine($"--- {ay:00}/{yil}: Garbebex'da defter {(parcalar.Count > 0 ? "OLUŞTURULMUŞ" : "yok")}, fiş {fisler}, ilk gün numarasız {numarasizFisler}, " +
                            $"klasörde {klasordeki} dosya{(gibSonuc ? " (GİB beratı var)" : "")}" +
                            $"{(string.IsNullOrWhiteSpace(garbebexHata) ? "" : ", Garbebex mesajı: " + garbebexHata)}");

                        // With no ledger parts on the service the month is checked as not yet
                        // created. Otherwise the preparation checks run, and they also use the
                        // settings.
                        List<Bulgu> sonuc = parcalar.Count == 0
                            ? await OnKontrol.DefterOlusturma([sirket], yil, ay, istemci)
                            : await OnKontrol.Hazirlama([sirket], yil, ay, istemci, ayar);
                        foreach (var b in sonuc) Console.WriteLine($"   [{b.Seviye}] {b.Mesaj}");
                    }
                }
                // This mode always exits 0; the findings are only printed.
                return 0;

            case "--kontrol":
                // Dönem kontrolü: seçilen şirketlerin ay aralığı için kontrol raporu ve takip çıktısı.
                {
                    var ayar = Ayarlar.Yukle();
                    // Arguments are comma-separated company queries, the year, the first and last
                    // month, the report path, and optional PDF and xlsx paths.
                    int yil = int.Parse(args[2]), ilkAy = int.Parse(args[3]), sonAy = int.Parse(args[4]);
                    var istemci = new GarbebexIstemci(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
                    var giris = await istemci.Giris(ayar.MusteriNo, ayar.KullaniciAdi, ayar.Parola, yil, ilkAy);
                    var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
                    // Each comma-separated query matches an exact identifier or a Turkish-culture
                    // case-insensitive part of the short name. A company that matches several
                    // queries is still listed once.
                    var sirketler = giris.Sirketler
                        .Where(x => args[1].Split(',').Any(q => x.Kimlik == q || x.KisaAd.ToUpper(tr).Contains(q.ToUpper(tr))))
                        .ToList();
                    // The range is inclusive. For example, months 3 to 5 give Range(3, 3), which
                    // is 3, 4, 5; a last month below the first gives a negative count, which
                    // Enumerable.Range rejects.
                    var aylar = Enumerable.Range(ilkAy, sonAy - ilkAy + 1).ToList();
                    // Output-folder findings are computed once and shared by every row.
                    var klasorBulgulari = OnKontrol.Klasor(ayar.CiktiKlasoru);
                    var satirlar = new List<AnaForm.KSatir>();
                    foreach (var s in sirketler)
                    {
                        // Reset for each company: a blocked month only affects the same company's
                        // later months.
                        bool takildi = false;
                        foreach (var ay in aylar)
                        {
                            // Months outside the company's fiscal period get no row at all.
                            if (!OnKontrol.AyDonemde(s, yil, ay)) continue;
                            var satir = new AnaForm.KSatir(s, ay);
                            satirlar.Add(satir);
                            // Once a month blocks, each later month gets a single blocked stage
                            // and is not checked against the service.
                            if (takildi)
                            {
                                satir.Asamalar.Add(new AnaForm.KAsama("Sıra", "Önceki ay takıldığı için bu ay işlenemez", AnaForm.KSonuc.Takildi));
                                continue;
                            }
                            // Setting EDK_ICERIK to "1" turns on the last flag; any other value or
                            // an unset variable leaves it off.
                            await AnaForm.KontrolSatiri(istemci, ayar, satir, yil, klasorBulgulari, false, null, default,
                                Environment.GetEnvironmentVariable("EDK_ICERIK") == "1");
                            // The previous row is the same company's month ay-1. It is null for
                            // the first month or when that month fell outside the period, and both
                            // calls below receive that value. The order is deliberate: the
                            // sequence is corrected first, and only then is it decided whether the
                            // next month is blocked.
                            AnaForm.SiraDuzelt(satirlar.LastOrDefault(x => x.S.Kimlik == s.Kimlik && x.Ay == ay - 1), satir);
                            takildi = AnaForm.SiradakiniEngeller(satir, satirlar.LastOrDefault(x => x.S.Kimlik == s.Kimlik && x.Ay == ay - 1));
                        }
                    }
                    var metin = AnaForm.KontrolMetni(satirlar, yil, aylar);
                    // The text report is written as UTF-8 with a byte-order mark and also printed.
                    File.WriteAllText(args[5], metin, new UTF8Encoding(true));
                    Console.WriteLine(metin);
                    var takip = AnaForm.TakipOlustur(satirlar, yil);
                    Console.WriteLine(AnaForm.TakipMetni(takip));
                    // An empty args[6] skips the PDF while still allowing args[7] to request the
                    // xlsx file.
                    // The xlsx is written first, so a missing PDF printer (TakipPdf's own check) does not lose it.
                    if (args.Length > 7) AnaForm.TakipXlsx(takip, args[7]);
                    if (args.Length > 6 && args[6].Length > 0) AnaForm.TakipPdf(takip, args[6], null);
                }
                return 0;

            case "--sirket-kimlikleri":
            {
                var ayar = Ayarlar.Yukle();
                var istemci = new GarbebexIstemci(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
                // Arguments are the year and month used for login; every company in the login
                // result is listed in padded columns.
                var giris = await istemci.Giris(ayar.MusteriNo, ayar.KullaniciAdi, ayar.Parola, int.Parse(args[1]), int.Parse(args[2]));
                foreach (var s in giris.Sirketler)
                    Console.WriteLine($"{s.KisaAd,-28} VKN={s.VergiNo,-11} TCKN={s.TckNo,-12} mahiyet={s.HukukiMahiyet,-6} klasor={s.Kimlik}");
                return 0;
            }

            case "--garbebex-tarama":
            {
                // Her şirketin yılbaşından verilen aya kadar Garbebex parçaları, klasör ve özet durumu
                var ayar = Ayarlar.Yukle();
                // Every company whose DonemBas string ends with the year's digits is scanned from
                // month 1 up to the given month.
                int yil = int.Parse(args[1]), sonAy = int.Parse(args[2]);
                var istemci = new GarbebexIstemci(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
                var giris = await istemci.Giris(ayar.MusteriNo, ayar.KullaniciAdi, ayar.Parola, yil, sonAy);
                var suzgec = giris.Sirketler.Where(s => s.DonemBas.EndsWith(yil.ToString()));
                foreach (var sirket in suzgec)
                {
                    for (int ay = 1; ay <= sonAy; ay++)
                    {
                        // Defter parçası yoksa bu ay atlanır
                        var parcalar = await istemci.AyinParcalari(sirket.DonemId, yil, ay);
                        // Months with no ledger parts print nothing.
                        if (parcalar.Count == 0) continue;
                        var klasor = DefterIsleyici.AyKlasoru(ayar.CiktiKlasoru, sirket, yil, ay);
                        // -1 marks a missing folder and is printed as YOK.
                        int dosyaSayisi = Directory.Exists(klasor) ? Directory.GetFiles(klasor).Length : -1;
                        // A berat needs at least two GIB-*.zip files. The dosyaSayisi > 0 test
                        // comes first, so a missing folder is never searched.
                        bool gibBerat = dosyaSayisi > 0 && Directory.GetFiles(klasor, "GIB-*.zip").Length >= 2;
                        var ozetler = new List<string>();
                        // Six summary types are requested for every part, one call at a time. The
                        // types found are de-duplicated before printing because several parts can
                        // report the same type.
                        foreach (var p in parcalar)
                            foreach (var tip in new[] { "K", "Y", "KB", "YB", "KG", "YG" })
                                if (!string.IsNullOrWhiteSpace(await istemci.Ozet(sirket.DonemId, p.PartNo, tip)))
                                    ozetler.Add(tip);
                        Console.WriteLine($"{sirket.KisaAd,-14} {sirket.Kimlik,-11} {ay:00} parca={parcalar.Count} klasor={(dosyaSayisi < 0 ? "YOK" : dosyaSayisi.ToString()),-3} gibBerat={(gibBerat ? "var" : "yok")} garbebexOzet={string.Join(",", ozetler.Distinct())}");
                    }
                }
                return 0;
            }

            case "--garbebex-ozet-oku":
            {
                // Tek bir (parça, tip) özetini yazdırır - tanı için.
                var ayar = Ayarlar.Yukle();
                var istemci = new GarbebexIstemci(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
                // Arguments are the company identifier, the year, the month, comma-separated
                // summary types and comma-separated part numbers.
                var giris = await istemci.Giris(ayar.MusteriNo, ayar.KullaniciAdi, ayar.Parola, int.Parse(args[2]), int.Parse(args[3]));
                // First throws when no company has the given identifier, which ends this mode.
                var s = giris.Sirketler.First(x => x.Kimlik == args[1]);
                foreach (var parca in args[5].Split(','))
                {
                    var p = long.Parse(parca);
                    foreach (var tip in args[4].Split(','))
                    {
                        // A service error for one part and type pair is printed, and the loop
                        // moves on to the remaining pairs.
                        try
                        {
                            var oz = await istemci.Ozet(s.DonemId, p, tip);
                            Console.WriteLine($"  {tip} parça {p}: {Kisa(oz)}");
                        }
                        catch (EDefterHatasi e)
                        {
                            Console.WriteLine($"  {tip} parça {p}: hata: {e.Message}");
                        }
                    }
                }
                return 0;
            }

            case "--garbebex-parcalar":
            {
                var ayar = Ayarlar.Yukle();
                int yil = int.Parse(args[2]);
                var istemci = new GarbebexIstemci(Sozlesme.Coz(Kaynak.Metin("sozlesme/garbebex.wsdl")));
                // Login always uses month 1 of the given year, and then all twelve months are
                // listed for the matching company.
                var giris = await istemci.Giris(ayar.MusteriNo, ayar.KullaniciAdi, ayar.Parola, yil, 1);
                var suzgec = giris.Sirketler.Where(x => x.Kimlik == args[1]);
                foreach (var sirket in suzgec)
                {
                    Console.WriteLine($"{sirket.KisaAd} donemId={sirket.DonemId} dönem={sirket.DonemBas}-{sirket.DonemBit}");
                    for (int ay = 1; ay <= 12; ay++)
                    {
                        var parcalar = await istemci.AyinParcalari(sirket.DonemId, yil, ay);
                        Console.WriteLine($"  {yil}/{ay:00}: {(parcalar.Count == 0 ? "-" : string.Join(", ", parcalar.Select(d => d.ToString())))}");
                    }
                }
                return 0;
            }

            case "--lisans-durum":
                await LisansYoneticisi.AcilistaYenile();
                Console.WriteLine(LisansYoneticisi.DurumMetni());
                // Exit 1 only when licensing is active and no licence document is held after the
                // startup refresh; otherwise exit 0.
                return LisansYoneticisi.Belge == null && LisansYoneticisi.Etkin ? 1 : 0;

            case "--lisans-etkinlestir":
                // EDK_KOD ortam değişkeninden okunur; kodu argümanla almak kabuk günlüğüne düşerdi.
                await LisansYoneticisi.Etkinlestir(
                    Environment.GetEnvironmentVariable("EDK_KOD")
                        ?? throw new EDefterHatasi("EDK_KOD ortam değişkenine aktivasyon kodunu yazın."));
                Console.WriteLine(LisansYoneticisi.DurumMetni());
                return 0;

            case "--lisans-yenile":
            {
                // The exit code reflects whether the refresh succeeded; the status text is printed
                // either way.
                var yenilendi = await LisansYoneticisi.Yenile(false);
                Console.WriteLine(LisansYoneticisi.DurumMetni());
                return yenilendi ? 0 : 1;
            }

            case "--lisans-mukellef":
            {
                // Her mükellef için izin istenir; herhangi bir ret çıkış kodunu 1 yapar.
                int reddedilen = 0;
                foreach (var No in args.Skip(1))
                {
                    try
                    {
                        // The label sent with the request uses the last three characters of the
                        // number.
                        await LisansYoneticisi.MukellefIzni(No, "Deneme " + No[^3..]);
                        // The printed number is masked to its last three characters, padded with
                        // asterisks back to full length. For example, 12345678901 prints as
                        // ********901.
                        Console.WriteLine("İZİN   " + No[^3..].PadLeft(No.Length, '*'));
                    }
                    catch (EDefterHatasi e) { Console.WriteLine("RET    " + e.Message); reddedilen = 1; }
                }
                Console.WriteLine(LisansYoneticisi.DurumMetni());
                return reddedilen;
            }

            case "--profil-ornegi":
                // Writes a sample profile to the profile's own path and prints that path.
                Profil.OrnekYaz(Profil.DosyaYolu);
                Console.WriteLine("Yazıldı: " + Profil.DosyaYolu);
                return 0;

            case "--dogrula":
                int toplamHata = 0;
                // Every remaining argument is a file to check; each one goes through signature,
                // XSD and, when possible, Schematron checks.
                foreach (var dosya in args.Skip(1))
                {
                    Console.WriteLine($"== {Path.GetFileName(dosya)}");
                    var icerik = File.ReadAllText(dosya);
                    // The signature is checked without requiring a timestamp (zamanDamgasiZorunlu false).
                    var sonuc = Imza.ImzaDogrulayici.Dogrula(icerik, false);
                    Console.WriteLine($"  İmza: {(sonuc.Gecerli ? "GEÇERLİ" : "GEÇERSİZ")}");
                    foreach (var bilgi in sonuc.Bilgiler) Console.WriteLine($"    {bilgi}");
                    foreach (var hata in sonuc.Hatalar) Console.WriteLine($"    ! {hata}");
                    // Vergi usul mevzuatı: XSD + Schematron (defterin türünü adından çıkarır)
                    var tur = Dogrulama.DefterTuruYardimci.DosyaAdindan(dosya);
                    var xsdUyarilari = Dogrulama.SemaDogrulayici.Dogrula(icerik, 50);
                    Console.WriteLine($"  Şema (XSD): {(xsdUyarilari.Count == 0 ? "geçerli" : $"{xsdUyarilari.Count} hata")}");
                    // Only the first ten messages are printed, but every error is counted.
                    foreach (var h in xsdUyarilari.Take(10)) Console.WriteLine($"    ! {h}");
                    // An invalid signature adds 1, and each XSD and Schematron error adds 1 more.
                    // Any nonzero total gives exit code 1.
                    toplamHata += sonuc.Gecerli ? 0 : 1;
                    toplamHata += xsdUyarilari.Count;
                    if (tur != null)
                    {
                        var uyarilar = Dogrulama.SchematronDogrulayici.Dogrula(icerik, tur.Value, Path.GetFileName(dosya));
                        Console.WriteLine($"  Schematron ({tur}): {(uyarilar.Count == 0 ? "geçerli" : $"{uyarilar.Count} hata")}");
                        foreach (var h in uyarilar.Take(10)) Console.WriteLine($"    ! {h}");
                        toplamHata += uyarilar.Count;
                    }
                }

                return toplamHata == 0 ? 0 : 1;

            case "--servis-kontrol":
                // Garbebex ve GİB servis sözleşmeleri yayındaki WSDL ile karşılaştırılır.
                var (_, sozlesmeGarbebex) = await SozlesmeDenetcisi.Denetle("Garbebex", "sozlesme/garbebex.wsdl", Profil.Aktif.Garbebex.WsdlUrl);
                var (_, sozlesmeGib) = await SozlesmeDenetcisi.Denetle("GİB", "sozlesme/gib.wsdl", Profil.Aktif.Gib.WsdlUrl);
                Console.WriteLine(sozlesmeGarbebex.Ozet());
                Console.WriteLine(sozlesmeGib.Ozet());
                return sozlesmeGarbebex.Kritik || sozlesmeGib.Kritik ? 1 : 0;

            default:
                // Exit code 2 keeps an unknown command apart from a check that failed with 1.
                Console.WriteLine("Bilinmeyen komut. Kullanım: --dogrula dosya.xml | --servis-kontrol | --profil-ornegi");
                return 2;
        }
    }

    /// <summary>
    /// Shortens values for one-line output: null or empty becomes "-", values of up to 16
    /// characters are kept, and longer ones keep their first 16 characters plus an ellipsis. For
    /// example, a 20-character value prints as 16 characters and "…".
    /// </summary>
    static string Kisa(string s) => string.IsNullOrEmpty(s) ? "-" : (s.Length <= 16 ? s : s.Substring(0, 16) + "…");
}
