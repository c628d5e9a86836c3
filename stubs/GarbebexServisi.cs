/*
 * Garbebex e-Defter web servisi (SOAP 1.1) ile Download adresi yerine geçer. İşlemler, alanlar ve
 * cevaplar programın GarbebexIstemci'sinin gönderdiği ve okuduğu biçimdedir: istek elemanının
 * çocukları yerel adla okunur, cevap <işlem>Response (ya da sözleşmedeki cevap elemanı) içinde
 * responseCode/responseMessage ve işlemin alanlarıyla döner. Giriş, dönem, defter oluşturma ve
 * silme, özetler, XML üretimi ve indirme GarbebexVeri üzerinde gerçekten yapılır.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace TaltaVik.Stubs;

public sealed class GarbebexServisi
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>Cevap kodları: 0 tamam, 100 giriş, 101 oturum, 404 kayıt yok, 900 iş kuralı, 902 eksik/yanlış alan.</summary>
    private const long Tamam = 0, GirisHatasi = 100, OturumHatasi = 101, Yok = 404, Kural = 900, AlanHatasi = 902;
    private const long XmlHazir = 1000, XmlHazirlaniyor = 100;

    /// <summary>Taklidin cevaplarında yazdığı üst düzey alanlar (sözleşmeyle karşılaştırılır).</summary>
    public static readonly Dictionary<string, string[]> YanitAlanlari = new()
    {
        ["login"] = ["responseCode", "responseMessage", "token", "versiyon", "versiyonLink", "versiyonDevamEt", "sirketListesi"],
        ["getDonem"] = ["responseCode", "responseMessage", "donemId"],
        ["defterListesi"] = ["responseCode", "responseMessage", "defterListesi"],
        ["defterListesiByYilAy"] = ["responseCode", "responseMessage", "defterListesi"],
        ["sonPartBilgi"] = ["responseCode", "responseMessage", "defterNoObj", "fisSayisi", "numaralandirilmamisIlkGunFisSayisi", "mesaj"],
        ["defterOlustur"] = ["responseCode", "responseMessage", "logId"],
        ["defterDurum"] = ["responseCode", "responseMessage", "basarili", "tarih"],
        ["defterSil"] = ["responseCode", "responseMessage"],
        ["getOzet"] = ["responseCode", "responseMessage", "ozet"],
        ["updateOzet"] = ["responseCode", "responseMessage"],
        ["xmlOlustur"] = ["responseCode", "responseMessage"],
        ["xmlDurum"] = ["responseCode", "responseMessage", "kod", "durum"],
    };

    /// <summary>updateOzet'in kabul ettiği tipler (programın GarbebexYazici'sinin yazdıkları).</summary>
    private static readonly HashSet<string> YazilanOzetler = ["K", "Y", "KS", "KB", "KG", "YS", "YB", "YG", "DR"];

    private readonly object _kilit = new();
    private readonly GarbebexVeri _veri;
    private readonly string _veriYolu;
    public Sozlesme Sozlesme { get; }

    private sealed record Oturum(long MusteriNo, DateTime Bitis);
    private readonly Dictionary<string, Oturum> _oturumlar = new();

    private sealed class DefterIsi
    {
        public long LogId, DonemId; public DateTime Bas, Bit; public int Sorgu;
        public int? Basarili; public string Mesaj = ""; public string? Tarih;
    }
    private readonly Dictionary<long, DefterIsi> _defterIsleri = new();

    private sealed class XmlIsi { public int Sorgu; public string? Hata; public byte[]? Zip; public string Ad = ""; }
    private readonly Dictionary<(long PartNo, string Tip), XmlIsi> _xmlIsleri = new();

    public GarbebexServisi(GarbebexVeri veri, string veriYolu, Sozlesme sozlesme)
    {
        _veri = veri;
        _veriYolu = veriYolu;
        Sozlesme = sozlesme;
    }

    private void Kaydet() => _veri.Yaz(_veriYolu);

    /// <summary>Zaman damgası vekili için: X-TOKEN'daki oturum açık mı?</summary>
    public bool OturumAcik(string token)
    {
        lock (_kilit) return _oturumlar.TryGetValue(token, out var o) && o.Bitis > DateTime.Now;
    }

    // ── HTTP ───────────────────────────────────────────────────────────────
    public async Task Soap11(HttpContext ctx)
    {
        if (HttpMethods.IsGet(ctx.Request.Method)) { await Sozlesme.GetYanitla(ctx, "SOAP isteği POST ile gönderilir; sözleşme ?wsdl adresinde.\n"); return; }
        string metin;
        using (var r = new StreamReader(ctx.Request.Body, Encoding.UTF8)) metin = await r.ReadToEndAsync();

        XElement? istek;
        try
        {
            var zarf = XDocument.Parse(metin);
            if (zarf.Root?.Name != Soap + "Envelope")
            {
                await Hata(ctx, "soapenv:VersionMismatch", "SOAP 1.1 zarfı (http://schemas.xmlsoap.org/soap/envelope/) bekleniyor.");
                return;
            }
            istek = zarf.Root.Element(Soap + "Body")?.Elements().FirstOrDefault();
        }
        catch (Exception e) { await Hata(ctx, "soapenv:Client", "İstek çözülemedi: " + e.Message); return; }
        if (istek == null) { await Hata(ctx, "soapenv:Client", "SOAP Body boş."); return; }

        var islem = Sozlesme.Islem(istek.Name.LocalName);
        var alanlar = new Dictionary<string, string>();
        foreach (var e in istek.Elements()) alanlar.TryAdd(e.Name.LocalName, e.Value);

        Cevap c;
        lock (_kilit)
        {
            try { c = Isle(islem, alanlar); }
            catch (AlanEksik e) { c = new Cevap(AlanHatasi, e.Message); }
        }
        Log.Yaz("garbebex", $"{islem} → {c.Kod}{(c.Mesaj is { Length: > 0 } m ? " " + Tek(m) : "")}");

        XNamespace ns = istek.Name.Namespace;
        var yanit = new XElement(ns + Sozlesme.Cikti(islem),
            new XElement(ns + "responseCode", c.Kod),
            c.Mesaj == null ? null : new XElement(ns + "responseMessage", c.Mesaj));
        foreach (var a in c.Alanlar.OfType<XElement>()) yanit.Add(Nitelendir(a, ns));
        var govde = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Soap),
            new XElement(Soap + "Body", yanit)));
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        await ctx.Response.WriteAsync(govde.Declaration + govde.ToString(SaveOptions.DisableFormatting));
    }

    private static string Tek(string m) => m.Replace("\n", " ⏎ ");

    /// <summary>Alan elemanlarını istek elemanının ad alanına taşır (program çocukları yerel adla okur).</summary>
    private static XElement Nitelendir(XElement e, XNamespace ns) =>
        new(ns + e.Name.LocalName, e.Attributes(), e.Nodes().Select(n => n is XElement c ? Nitelendir(c, ns) : n));

    private static async Task Hata(HttpContext ctx, string kod, string metin)
    {
        Log.Yaz("garbebex", "SOAP Fault: " + metin);
        ctx.Response.StatusCode = 500;
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        var f = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Soap),
            new XElement(Soap + "Body", new XElement(Soap + "Fault",
                new XElement("faultcode", kod), new XElement("faultstring", metin)))));
        await ctx.Response.WriteAsync(f.ToString(SaveOptions.DisableFormatting));
    }

    // ── işlemler ───────────────────────────────────────────────────────────
    private sealed record Cevap(long Kod, string? Mesaj, params XElement[] Alanlar);
    private sealed class AlanEksik(string m) : Exception(m);

    private static string Al(Dictionary<string, string> a, string ad) =>
        a.TryGetValue(ad, out var v) && v.Trim().Length > 0 ? v.Trim() : throw new AlanEksik($"'{ad}' alanı eksik.");
    private static long Sayi(Dictionary<string, string> a, string ad) =>
        long.TryParse(Al(a, ad), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : throw new AlanEksik($"'{ad}' sayı değil.");
    private static DateTime Gun(Dictionary<string, string> a, string ad) =>
        GarbebexVeri.TarihMi(Al(a, ad), out var t) ? t : throw new AlanEksik($"'{ad}' gg/AA/yyyy biçiminde değil.");
    private static (int Yil, int Ay) YilAy(Dictionary<string, string> a)
    {
        var yil = (int)Sayi(a, "yil");
        var ay = (int)Sayi(a, "ay");
        return ay is >= 1 and <= 12 ? (yil, ay) : throw new AlanEksik("'ay' 01-12 arasında olmalı.");
    }

    private Cevap Isle(string islem, Dictionary<string, string> a)
    {
        if (islem == "login") return Giris(a);
        if (!YanitAlanlari.ContainsKey(islem))
            return new Cevap(Yok, $"'{islem}' işlemi bu serviste yok.");

        var token = a.GetValueOrDefault("token")?.Trim() ?? "";
        if (!_oturumlar.TryGetValue(token, out var o) || o.Bitis <= DateTime.Now)
            return new Cevap(OturumHatasi, "Oturum geçersiz ya da süresi dolmuş; yeniden giriş yapın.");
        var musteri = _veri.Musteriler.First(m => m.MusteriNo == o.MusteriNo);

        if (islem == "getDonem") return DonemGetir(musteri, a);

        // Diğer bütün işlemler bir döneme bağlıdır; dönem oturumdaki müşterinin olmalı.
        var donemId = Sayi(a, "donemId");
        var bulunan = musteri.Sirketler.SelectMany(s => s.Donemler.Select(d => (s, d))).FirstOrDefault(x => x.d.DonemId == donemId);
        if (bulunan.d == null) return new Cevap(Yok, $"{donemId} numaralı dönem bulunamadı.");
        var (sirket, donem) = bulunan;

        return islem switch
        {
            "defterListesi" => Liste(donem, a, logIdIle: true),
            "defterListesiByYilAy" => Liste(donem, a, logIdIle: false),
            "sonPartBilgi" => SonPart(sirket, donem, a),
            "defterOlustur" => DefterOlustur(sirket, donem, a),
            "defterDurum" => DefterDurum(sirket, donem, a),
            "defterSil" => DefterSil(sirket, donem, a),
            "getOzet" => OzetGetir(donem, a),
            "updateOzet" => OzetYaz(donem, a),
            "xmlOlustur" => XmlOlustur(sirket, donem, a),
            "xmlDurum" => XmlDurum(sirket, donem, a),
            _ => new Cevap(Yok, $"'{islem}' işlemi bu serviste yok."),
        };
    }

    private Cevap Giris(Dictionary<string, string> a)
    {
        var musteriNo = Sayi(a, "musteriId");
        var m = _veri.Musteriler.FirstOrDefault(x => x.MusteriNo == musteriNo);
        if (m == null || m.KullaniciAdi != a.GetValueOrDefault("kullaniciAdi")?.Trim() || m.Parola != a.GetValueOrDefault("parola"))
            return new Cevap(GirisHatasi, "Müşteri numarası, kullanıcı adı ya da parola hatalı.");
        var (yil, ay) = YilAy(a);

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
        _oturumlar[token] = new Oturum(m.MusteriNo, DateTime.Now.AddMinutes(_veri.Ayarlar.OturumSuresiDakika));

        var istemci = a.GetValueOrDefault("versiyon");
        var devam = istemci == null || SurumKarsilastir(istemci, _veri.EnDusukSurum) >= 0;
        var alanlar = new List<XElement>
        {
            new("token", token), new("versiyon", _veri.SunucuSurumu),
            new("versiyonLink", _veri.SurumLinki ?? ""), new("versiyonDevamEt", devam ? "true" : "false"),
        };
        var ayBas = new DateTime(yil, ay, 1);
        foreach (var s in m.Sirketler)
        {
            // Sorulan ayı kapsayan dönem; yoksa o yılla kesişen son dönem.
            var d = s.Donemler.FirstOrDefault(x => x.Bas <= ayBas.AddMonths(1).AddDays(-1) && x.Bit >= ayBas)
                    ?? s.Donemler.Where(x => x.Bas.Year <= yil && x.Bit.Year >= yil).OrderBy(x => x.Bas).LastOrDefault();
            if (d == null) continue;
            alanlar.Add(new XElement("sirketListesi",
                new XElement("sirketId", s.SirketId), new XElement("donemId", d.DonemId),
                new XElement("kisaAd", s.KisaAd), new XElement("donemBas", d.DonemBas), new XElement("donemBit", d.DonemBit),
                s.VergiNo == null ? null : new XElement("vergiNo", s.VergiNo),
                s.TckNo == null ? null : new XElement("tckNo", s.TckNo),
                s.SubeNo == null ? null : new XElement("subeNo", s.SubeNo),
                s.HukukiMahiyet == null ? null : new XElement("hukukiMahiyet", s.HukukiMahiyet)));
        }
        return new Cevap(Tamam, devam ? "Giriş başarılı." : $"İstemci sürümü ({istemci}) artık desteklenmiyor; en az {_veri.EnDusukSurum} gerekli.",
            alanlar.ToArray());
    }

    /// <summary>"v1.14.01" biçimindeki sürümleri sayı sayı karşılaştırır.</summary>
    private static int SurumKarsilastir(string a, string b)
    {
        static int[] P(string s) => s.TrimStart('v', 'V').Split('.', '-').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        var (x, y) = (P(a), P(b));
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private Cevap DonemGetir(Musteri m, Dictionary<string, string> a)
    {
        var sirketId = Sayi(a, "sirketId");
        var tarih = Gun(a, "tarih");
        var s = m.Sirketler.FirstOrDefault(x => x.SirketId == sirketId);
        if (s == null) return new Cevap(Yok, $"{sirketId} numaralı şirket bulunamadı.");
        var d = s.Donemler.FirstOrDefault(x => x.Kapsar(tarih));
        return d == null
            ? new Cevap(Yok, $"{s.KisaAd} için {GarbebexVeri.Metin(tarih)} tarihini kapsayan mali dönem yok.")
            : new Cevap(Tamam, null, new XElement("donemId", d.DonemId));
    }

    private static XElement ParcaElemani(string ad, Donem d, Parca p) => new(ad,
        new XElement("donemId", d.DonemId), new XElement("logId", p.LogId), new XElement("partNo", p.PartNo),
        new XElement("siraNo", p.SiraNo), new XElement("basTarih", p.BasTarih), new XElement("bitTarih", p.BitTarih));

    private static Cevap Liste(Donem d, Dictionary<string, string> a, bool logIdIle)
    {
        var (yil, ay) = YilAy(a);
        long? logId = logIdIle && a.TryGetValue("logId", out var l) && long.TryParse(l, out var li) ? li : null;
        var parcalar = d.AyinParcalari(yil, ay).Where(p => logId == null || p.LogId == logId);
        return new Cevap(Tamam, null, parcalar.Select(p => ParcaElemani("defterListesi", d, p)).ToArray());
    }

    /// <summary>Dönemde defteri oluşturulacak ilk ayın ilk günü (son parçanın ertesi günü ya da dönem başı).</summary>
    private static DateTime SiradakiBaslangic(Donem d) => d.SonParca is { } p ? p.Bit.AddDays(1) : d.Bas;

    /// <summary>Aralık, dönemin sıradaki ayından sonraysa (önceki ayın defteri yoksa) ret metni.</summary>
    private static string? SiraDisi(Donem d, DateTime bas)
    {
        var siradaki = SiradakiBaslangic(d);
        var ayinParcasiVar = d.AyinParcalari(bas.Year, bas.Month).Count > 0;
        return !ayinParcasiVar && bas > siradaki
            ? $"Önceki ayın defteri oluşturulmamış. Defter oluşturma işlemi {GarbebexVeri.Metin(siradaki)} tarihinde başlatılabilir."
            : null;
    }

    /// <summary>
    /// Defter oluşturmada Garbebex'nın reddettiği fiş hataları, programın okuduğu cümlelerle:
    /// belge bilgisi eksik, birden fazla belge, tanımsız belge türü.
    /// </summary>
    private List<string> FisHatalari(IEnumerable<Fis> fisler)
    {
        var liste = fisler.OrderBy(f => f.Gun).ThenBy(f => f.FisNo, StringComparer.Ordinal).ToList();
        var hatalar = new List<string>();
        var eksik = liste.Where(f => f.Satirlar.Any(s => s.BelgeEksik)).Select(f => f.FisNo).ToList();
        if (eksik.Count > 0)
            hatalar.Add($"{string.Join(", ", eksik.Select(n => $"({n})"))} nolu fiş(ler) içinde ilgili belge tür , evrak no ve tarihi girilmelidir.");
        var coklu = liste.Where(f => f.Satirlar.Where(s => !s.BelgeEksik).Select(s => s.BelgeAnahtari).Distinct().Count() > 1)
            .Select(f => f.FisNo).ToList();
        if (coklu.Count > 0)
            hatalar.Add($"{string.Join(", ", coklu)} nolu fiş(ler)de birden fazla belge mevcut.");
        foreach (var f in liste)
            foreach (var tur in f.Satirlar.Select(s => s.BelgeTuru?.Trim()).Where(t => !string.IsNullOrEmpty(t) && !_veri.BelgeTurleri.ContainsKey(t!)).Distinct())
                hatalar.Add($"{f.FisNo} nolu fiş içinde {tur} belge türünün tanımı yok.");
        return hatalar;
    }

    private Cevap SonPart(Sirket s, Donem d, Dictionary<string, string> a)
    {
        var bas = Gun(a, "basTarih");
        var bit = Gun(a, "bitTarih");
        if (bit < bas) return new Cevap(AlanHatasi, "bitTarih, basTarih'ten önce olamaz.");
        if (!d.Kapsar(bas) && !d.Kapsar(bit)) return new Cevap(Kural, $"{GarbebexVeri.Metin(bas)} - {GarbebexVeri.Metin(bit)} mali dönem ({d.DonemBas} - {d.DonemBit}) dışında.");
        if (SiraDisi(d, bas) is { } ret) return new Cevap(Kural, ret);

        var fisler = s.Araliktaki(bas, bit).ToList();
        var ilkGunNumarasiz = fisler.Count(f => f.Gun == bas && f.YevmiyeNo == null);
        var hatalar = FisHatalari(fisler.Where(f => f.YevmiyeNo == null));
        var son = d.SonParca;
        var mesaj = hatalar.Count > 0
            ? "Defter oluşturulursa hata verecek fişler var, kontrol edin: " + string.Join(" ", hatalar)
            : son == null ? "Dönemde henüz defter oluşturulmamış." : $"Son defter {son.BitTarih} tarihine kadar oluşturulmuş.";
        return new Cevap(Tamam, null,
            son == null ? null! : ParcaElemani("defterNoObj", d, son),
            new XElement("fisSayisi", fisler.Count),
            new XElement("numaralandirilmamisIlkGunFisSayisi", ilkGunNumarasiz),
            new XElement("mesaj", mesaj));
    }

    /// <summary>Ay ile dönemin kesiştiği aralık.</summary>
    private static (DateTime Bas, DateTime Bit) AyAraligi(Donem d, int yil, int ay)
    {
        var bas = new DateTime(yil, ay, 1);
        var bit = bas.AddMonths(1).AddDays(-1);
        return (bas < d.Bas ? d.Bas : bas, bit > d.Bit ? d.Bit : bit);
    }

    private Cevap DefterOlustur(Sirket s, Donem d, Dictionary<string, string> a)
    {
        var (yil, ay) = YilAy(a);
        var (bas, bit) = AyAraligi(d, yil, ay);
        if (bas > bit) return new Cevap(Kural, $"{ay:00}/{yil} mali dönem ({d.DonemBas} - {d.DonemBit}) dışında.");
        if (GarbebexVeri.TarihMi(a.GetValueOrDefault("basTarih"), out var ib) && GarbebexVeri.TarihMi(a.GetValueOrDefault("bitTarih"), out var ibt)
            && (ib.Year != yil || ib.Month != ay || ibt.Year != yil || ibt.Month != ay || ibt < ib))
            return new Cevap(AlanHatasi, "basTarih/bitTarih istenen ayın içinde olmalı.");
        if (d.AyinParcalari(yil, ay).Count > 0) return new Cevap(Kural, $"{ay:00}/{yil} defteri zaten oluşturulmuş.");
        if (SiraDisi(d, bas) is { } ret) return new Cevap(Kural, ret);
        if (_defterIsleri.Values.Any(i => i.DonemId == d.DonemId && i.Basarili == null))
            return new Cevap(Kural, "Bu dönem için süren bir defter oluşturma işlemi var.");

        var logId = ++_veri.Sayaclar.SonLogId;
        Kaydet();
        _defterIsleri[logId] = new DefterIsi { LogId = logId, DonemId = d.DonemId, Bas = bas, Bit = bit };
        return new Cevap(Tamam, "Defter oluşturma işlemi başlatıldı.", new XElement("logId", logId));
    }

    private Cevap DefterDurum(Sirket s, Donem d, Dictionary<string, string> a)
    {
        var logId = Sayi(a, "logId");
        if (!_defterIsleri.TryGetValue(logId, out var isi) || isi.DonemId != d.DonemId)
            return new Cevap(Yok, $"{logId} numaralı defter oluşturma işlemi bulunamadı.");
        if (isi.Basarili == null && ++isi.Sorgu <= _veri.Ayarlar.DefterDurumBeklemeSorgusu)
            return new Cevap(Tamam, "İşleminiz devam ediyor", new XElement("basarili", 0));
        if (isi.Basarili == null) Tamamla(s, d, isi);
        return new Cevap(Tamam, isi.Mesaj, new XElement("basarili", isi.Basarili), new XElement("tarih", isi.Tarih));
    }

    /// <summary>Defteri gerçekten oluşturur: fişleri denetler, yevmiye numarası verir, parçayı kaydeder.</summary>
    private void Tamamla(Sirket s, Donem d, DefterIsi isi)
    {
        isi.Tarih = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        if (d.AyinParcalari(isi.Bas.Year, isi.Bas.Month).Count > 0 || SiraDisi(d, isi.Bas) is not null)
        {
            isi.Basarili = 2;
            isi.Mesaj = SiraDisi(d, isi.Bas) ?? $"{isi.Bas:MM/yyyy} defteri zaten oluşturulmuş.";
            return;
        }
        var fisler = s.Araliktaki(isi.Bas, isi.Bit).Where(f => f.YevmiyeNo == null)
            .OrderBy(f => f.Gun).ThenBy(f => f.FisNo, StringComparer.Ordinal).ToList();
        var hatalar = FisHatalari(fisler);
        if (hatalar.Count > 0)
        {
            isi.Basarili = 2;
            isi.Mesaj = string.Join("\n", hatalar);
            return;
        }
        // Yevmiye madde numaraları dönem boyunca sürer.
        var sonNo = s.Araliktaki(d.Bas, d.Bit).Max(f => f.YevmiyeNo) ?? 0;
        foreach (var f in fisler) f.YevmiyeNo = ++sonNo;
        d.Parcalar.Add(new Parca
        {
            PartNo = ++_veri.Sayaclar.SonPartNo, LogId = isi.LogId,
            SiraNo = d.AyinParcalari(isi.Bas.Year, isi.Bas.Month).Count + 1,
            BasTarih = GarbebexVeri.Metin(isi.Bas), BitTarih = GarbebexVeri.Metin(isi.Bit),
            OlusturmaTarihi = GarbebexVeri.Metin(DateTime.Today),
        });
        Kaydet();
        isi.Basarili = 1;
        isi.Mesaj = $"Defter oluşturuldu: {fisler.Count} fiş numaralandı.";
    }

    private Cevap DefterSil(Sirket s, Donem d, Dictionary<string, string> a)
    {
        var (yil, ay) = YilAy(a);
        if (bool.TryParse(a.GetValueOrDefault("envanterMi"), out var env) && env)
            return new Cevap(Kural, "Bu dönemde envanter defteri kaydı yok.");
        var parcalar = d.AyinParcalari(yil, ay);
        if (parcalar.Count == 0) return new Cevap(Kural, $"{ay:00}/{yil} için silinecek defter yok.");
        var son = d.SonParca!;
        if (son.Bas.Year != yil || son.Bas.Month != ay)
            return new Cevap(Kural, $"Yalnız dönemin son oluşturulan ayının ({son.Bas:MM/yyyy}) defteri silinebilir.");
        var (bas, bit) = AyAraligi(d, yil, ay);
        foreach (var f in s.Araliktaki(bas, bit)) f.YevmiyeNo = null;
        foreach (var p in parcalar)
        {
            d.Parcalar.Remove(p);
            foreach (var t in DefterUretici.Tipler) _xmlIsleri.Remove((p.PartNo, t));
        }
        Kaydet();
        return new Cevap(Tamam, $"{ay:00}/{yil} defteri silindi.");
    }

    /// <summary>
    /// Özetin parçası: partNo bir parça numarasıysa o parça. Defter raporu (DR) ayın tamamına ait
    /// olduğundan partNo yyyyAA olarak da verilebilir; o zaman ayın son parçası.
    /// </summary>
    private static Parca? OzetParcasi(Donem d, long partNo, string tip)
    {
        var p = d.Parcalar.FirstOrDefault(x => x.PartNo == partNo);
        if (p != null || !tip.StartsWith("DR")) return p;
        var (yil, ay) = ((int)(partNo / 100), (int)(partNo % 100));
        return yil is >= 1900 and <= 9999 && ay is >= 1 and <= 12 ? d.AyinParcalari(yil, ay).LastOrDefault() : null;
    }

    private static Cevap OzetGetir(Donem d, Dictionary<string, string> a)
    {
        var partNo = Sayi(a, "partNo");
        var tip = Al(a, "tip");
        var p = OzetParcasi(d, partNo, tip);
        if (p == null) return new Cevap(Yok, $"{partNo} numaralı defter parçası bulunamadı.");
        return p.Ozetler.TryGetValue(tip, out var deger)
            ? new Cevap(Tamam, null, new XElement("ozet", deger))
            : new Cevap(Tamam, null);
    }

    private Cevap OzetYaz(Donem d, Dictionary<string, string> a)
    {
        var partNo = Sayi(a, "partNo");
        var tip = Al(a, "tip");
        if (!YazilanOzetler.Contains(tip)) return new Cevap(AlanHatasi, $"'{tip}' özet tipi yazılamaz ({string.Join(", ", YazilanOzetler)}).");
        var p = OzetParcasi(d, partNo, tip);
        if (p == null) return new Cevap(Yok, $"{partNo} numaralı defter parçası bulunamadı.");
        p.Ozetler[tip] = a.GetValueOrDefault("ozet") ?? "";
        Kaydet();
        return new Cevap(Tamam, "Özet kaydedildi.");
    }

    private (Parca? P, string? Tip, Cevap? Hata) XmlHedefi(Sirket s, Donem d, Dictionary<string, string> a)
    {
        if (Sayi(a, "sirketId") != s.SirketId) return (null, null, new Cevap(Kural, "Dönem bu şirkete ait değil."));
        var partNo = Sayi(a, "defterNo");
        var tip = Al(a, "defterTipi").ToUpperInvariant();
        if (!DefterUretici.Tipler.Contains(tip)) return (null, null, new Cevap(AlanHatasi, $"'{tip}' defter tipi bilinmiyor (Y, K, YB, KB, DR)."));
        var p = d.Parcalar.FirstOrDefault(x => x.PartNo == partNo);
        return p == null ? (null, null, new Cevap(Yok, $"{partNo} numaralı defter parçası bulunamadı.")) : (p, tip, null);
    }

    private Cevap XmlOlustur(Sirket s, Donem d, Dictionary<string, string> a)
    {
        var (p, tip, hata) = XmlHedefi(s, d, a);
        if (hata != null) return hata;
        _xmlIsleri[(p!.PartNo, tip!)] = new XmlIsi();
        return new Cevap(Tamam, "XML oluşturma başlatıldı.");
    }

    private Cevap XmlDurum(Sirket s, Donem d, Dictionary<string, string> a)
    {
        var (p, tip, hata) = XmlHedefi(s, d, a);
        if (hata != null) return hata;
        if (!_xmlIsleri.TryGetValue((p!.PartNo, tip!), out var isi))
            return new Cevap(Yok, "Bu defter için XML oluşturma başlatılmamış (önce xmlOlustur).");
        if (isi.Hata == null && isi.Zip == null)
        {
            if (++isi.Sorgu <= _veri.Ayarlar.XmlDurumBeklemeSorgusu)
                return new Cevap(Tamam, null, new XElement("kod", XmlHazirlaniyor), new XElement("durum", $"{tip} XML'i hazırlanıyor..."));
            XmlUret(s, d, p, tip!, isi);
        }
        return isi.Hata != null
            ? new Cevap(Kural, isi.Hata)
            : new Cevap(Tamam, null, new XElement("kod", XmlHazir), new XElement("durum", "Onaylanan dosyalar paketlendi."));
    }

    /// <summary>XML'i üretir, ZIP'ler ve servis tarafı özeti (K/Y ya da tip_MD5) yazar.</summary>
    private void XmlUret(Sirket s, Donem d, Parca p, string tip, XmlIsi isi)
    {
        var fisler = DefterUretici.Fisleri(s, p);
        if (tip is "Y" or "K" && DefterUretici.Dogrula(fisler) is { } hata) { isi.Hata = hata; return; }
        var xml = DefterUretici.Uret(s, p, d.AyinParcalari(p.Bas.Year, p.Bas.Month), tip, _veri.BelgeTurleri);
        isi.Ad = DefterUretici.DosyaAdi(s, p, tip);
        using (var bellek = new MemoryStream())
        {
            using (var zip = new ZipArchive(bellek, ZipArchiveMode.Create, true))
            {
                var giris = zip.CreateEntry(isi.Ad + ".xml", CompressionLevel.Optimal);
                giris.LastWriteTime = new DateTimeOffset(GarbebexVeri.Tarih(p.OlusturmaTarihi).AddHours(12));
                using var g = giris.Open();
                g.Write(xml);
            }
            isi.Zip = bellek.ToArray();
        }
        p.Ozetler[tip is "Y" or "K" ? tip : tip + "_MD5"] = Convert.ToHexStringLower(MD5.HashData(xml));
        Kaydet();
    }

    /// <summary>Download: ZIP ve dosya_adi başlığı; hazır değilse base64 errmsg başlığı.</summary>
    public async Task Indir(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        string? Q(string ad) => q.TryGetValue(ad, out var v) ? v.ToString() : null;
        string? hata = null;
        byte[]? zip = null;
        string ad = "";
        lock (_kilit)
        {
            var token = Q("token") ?? "";
            if (!_oturumlar.TryGetValue(token, out var o) || o.Bitis <= DateTime.Now) hata = "Oturum geçersiz ya da süresi dolmuş.";
            else if (!long.TryParse(Q("donemId"), out var donemId) || !long.TryParse(Q("defterNo"), out var partNo)
                     || !long.TryParse(Q("sirketId"), out var sirketId) || Q("defterTipi") is not { Length: > 0 } tip)
                hata = "token, sirketId, donemId, defterNo ve defterTipi gerekli.";
            else
            {
                var s = _veri.Musteriler.First(m => m.MusteriNo == o.MusteriNo).Sirketler.FirstOrDefault(x => x.SirketId == sirketId);
                var d = s?.Donemler.FirstOrDefault(x => x.DonemId == donemId);
                if (s == null || d == null || d.Parcalar.All(p => p.PartNo != partNo)) hata = "Şirket, dönem ya da defter parçası bulunamadı.";
                else if (!_xmlIsleri.TryGetValue((partNo, tip.ToUpperInvariant()), out var isi) || isi.Zip == null)
                    hata = isi?.Hata != null ? "XML oluşturulamadı: " + isi.Hata : "Dosya henüz hazır değil; XML oluşturma tamamlanmadı.";
                else { zip = isi.Zip; ad = isi.Ad; }
            }
        }
        if (zip == null)
        {
            Log.Yaz("garbebex", "Download → errmsg: " + Tek(hata!));
            ctx.Response.Headers["errmsg"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(hata!));
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            return;
        }
        Log.Yaz("garbebex", $"Download → {ad}.zip ({zip.Length} bayt)");
        ctx.Response.Headers["dosya_adi"] = ad + ".zip";
        ctx.Response.Headers.ContentDisposition = $"attachment; filename=\"{ad}.zip\"";
        ctx.Response.ContentType = "application/zip";
        await ctx.Response.Body.WriteAsync(zip);
    }
}
