/*
 * Calls a SOAP ledger service whose operations, field names and field order come from a contract
 * object rather than being fixed in code. Every public operation builds a name-to-value dictionary
 * and passes it to Cagir, which builds the envelope, posts it, turns SOAP faults and non-zero
 * response codes into EDefterHatasi, and returns the operation's output element. Giris must run
 * first, because it stores the Token that Cagir adds to every later request and that the download
 * URL carries. Long-running jobs (ledger creation and XML preparation) are started once and then
 * polled until a ready or error state, a retry limit, or cancellation.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TaltaVik.Core;

namespace TaltaVik.Servis;

/// <summary>
/// Garbebex e-Defter web servisi (SOAP) istemcisi.
/// İstek: sözleşmedeki işlemin alanları + token. Yanıt: işlemin çıktı elemanı.
/// </summary>
public class GarbebexIstemci
{
    /// <summary>
    /// Replaceable at any time through SozlesmeyiGuncelle, so each Cagir uses whichever contract is
    /// current at that moment.
    /// </summary>
    private Sozlesme _sozlesme;
    /// <summary>
    /// Read on every access, so URL, client version and polling settings always come from the
    /// currently active profile.
    /// </summary>
    private Core.Profil.GarbebexProfil Profil => Core.Profil.Aktif.Garbebex;
    /// <summary>
    /// Set only by Giris; until then it is null, and Cagir then leaves the token field out of
    /// requests.
    /// </summary>
    public string? Token { get; private set; }

    /// <summary>
    /// The five-minute timeout applies to each single request, including large ZIP downloads, not
    /// to the polling loops as a whole.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public GarbebexIstemci(Sozlesme sozlesme) { _sozlesme = sozlesme; }

    /// <summary>Kullanılan sözleşmeyi değiştirir.</summary>
    public void SozlesmeyiGuncelle(Sozlesme s) { _sozlesme = s; }

    /// <summary>Sözleşmede tanımlı bir SOAP işlemini çağırır.</summary>
    private async Task<XElement> Cagir(string islem, Dictionary<string, object?> degerler, bool cevapKoduKontrol = true)
    {
        // An operation missing from the contract fails before anything is sent to the network.
        if (!_sozlesme.Islemler.TryGetValue(islem, out var mesaj))
        {
            throw new EDefterHatasi(
                $"Garbebex servisinde '{islem}' işlemi bulunamadı. Garbebex servisini değiştirmiş olabilir; 'Servis Kontrolü' raporuna bakın.");
        }

        XNamespace ns = _sozlesme.HedefNamespace;
        // Elemanlar maps an element name to its type name; if there is no mapping, the element
        // name itself is used as the type name.
        var girdiTip = _sozlesme.Elemanlar.GetValueOrDefault(mesaj.Girdi) ?? mesaj.Girdi;
        var istek = new XElement(ns + mesaj.Girdi);
        // Request children are emitted in the contract's field order, not in the dictionary's
        // order.
        var tumAlanlar = _sozlesme.TumAlanlar(girdiTip);
        foreach (var alan in tumAlanlar)
        {
            // TryAdd never overwrites a token the caller supplied, and it only happens when the
            // contract declares a token field; it also adds the entry to the caller's dictionary.
            if (alan.Ad == "token") degerler.TryAdd("token", Token);
            // A key present with a null value, such as logId = null, is skipped silently; the
            // warning fires only when a required key is absent altogether.
            if (!degerler.TryGetValue(alan.Ad, out var v) || v is null)
            {
                // Değeri olmayan alanlar gönderilmez.
                if (alan.Zorunlu && !degerler.ContainsKey(alan.Ad))
                    Log.Uyari($"Garbebex '{islem}': zorunlu alan '{alan.Ad}' için değer yok (Garbebex yeni alan eklemiş olabilir).");
                continue;
            }
            istek.Add(new XElement(ns + alan.Ad, Bicimle(v)));
        }
        // Keys the contract does not know are logged and dropped rather than sent, so a contract
        // change never produces an invalid request.
        foreach (var fazla in degerler.Keys.Except(tumAlanlar.Select(a => a.Ad)).Where(k => k != "token"))
            Log.Uyari($"Garbebex '{islem}': '{fazla}' alanı artık sözleşmede yok, gönderilmedi.");

        var zarf = new XDocument(
            new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", Soap),
                new XElement(Soap + "Body", istek)));

        using var icerik = new StringContent(zarf.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
        // The header is sent with an empty quoted value; only the body identifies the operation.
        icerik.Headers.Add("SOAPAction", "\"\"");
        Log.Detay($"Garbebex → {islem}");
        HttpResponseMessage cevap;
        try { cevap = await _http.PostAsync(Profil.SoapUrl, icerik); }
        catch (Exception e) { throw new EDefterHatasi($"Garbebex sunucusuna ulaşılamadı ({Profil.SoapUrl}): {e.Message}", e); }
        // The response is released when this call returns or throws.
        using var kapanacak = cevap;

        // The body is read whatever the HTTP status, because a SOAP fault usually arrives with an
        // error status and must still be parsed.
        var yanitMetin = await cevap.Content.ReadAsStringAsync();
        XDocument yanit;
        try { yanit = XDocument.Parse(yanitMetin); }
        catch { throw new EDefterHatasi($"Garbebex '{islem}' beklenmeyen yanıt döndü (HTTP {(int)cevap.StatusCode}): " + yanitMetin[..Math.Min(300, yanitMetin.Length)]); }

        // Matching on the local name catches faults in any namespace; faultstring is the SOAP 1.1
        // text element and Text the SOAP 1.2 one.
        var fault = yanit.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
        if (fault != null)
        {
            var metin = fault.Descendants().FirstOrDefault(e => e.Name.LocalName is "faultstring" or "Text")?.Value;
            throw new EDefterHatasi($"Garbebex '{islem}' hata döndü: " + (metin ?? fault.Value));
        }

        var body = yanit.Descendants(Soap + "Body").FirstOrDefault()
                   ?? throw new EDefterHatasi($"Garbebex '{islem}' yanıtında SOAP Body yok.");
        var sonuc = body.Elements().FirstOrDefault()
                    ?? throw new EDefterHatasi($"Garbebex '{islem}' boş yanıt döndü.");
        // A differently named output element is only logged; its children are still read by local
        // name.
        if (sonuc.Name.LocalName != mesaj.Cikti)
            Log.Uyari($"Garbebex '{islem}': yanıt elemanı '{sonuc.Name.LocalName}', beklenen '{mesaj.Cikti}'.");

        // Önce sözleşme uyumsuzluğu kontrolü; hata yanıtlarında normal alanlar eksik olabilir.
        BilinmeyenAlanlariBildir(islem, sonuc, _sozlesme.Elemanlar.GetValueOrDefault(mesaj.Cikti) ?? mesaj.Cikti);

        // Callers that need to read the code themselves pass false; otherwise a missing
        // responseCode counts as 0 and any other value throws with responseMessage.
        if (cevapKoduKontrol)
        {
            var kod = Uzun(sonuc, "responseCode", 0);
            if (kod != 0)
                throw new EDefterHatasi($"{Metin(sonuc, "responseMessage") ?? "Garbebex hata döndürdü."} (Garbebex hata kodu: {kod})");
        }
        return sonuc;
    }

    /// <summary>Yanıt elemanlarından sözleşmede olmayanları raporlar (Garbebex servisinde alan değişikliği belirtisi).</summary>
    private void BilinmeyenAlanlariBildir(string islem, XElement yanit, string tip)
    {
        var bilinen = _sozlesme.TumAlanlar(tip).Select(a => a.Ad).ToHashSet();
        // An unknown output type yields an empty set; returning then avoids reporting every
        // element as undefined.
        if (bilinen.Count == 0) return;
        foreach (var eleman in yanit.Elements().Select(e => e.Name.LocalName).Distinct().Where(a => !bilinen.Contains(a)))
            Log.Uyari($"Garbebex '{islem}' yanıtında tanımsız alan: '{eleman}' (Garbebex servisi güncellenmiş olabilir).");
    }

    /// <summary>Alan değerini SOAP metnine çevirir (boolean → true/false, sayılar kültürden bağımsız).</summary>
    private static string Bicimle(object v) => v switch
    {
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? ""
    };

    /// <summary>
    /// Elements are matched by local name only, so response namespaces do not matter; only direct
    /// children are searched.
    /// </summary>
    private static XElement? Al(XElement e, string ad) => e.Elements().FirstOrDefault(x => x.Name.LocalName == ad);
    private static string? Metin(XElement e, string ad) => Al(e, ad)?.Value;
    /// <summary>
    /// With no default the field is required: a missing or non-numeric value throws. With a
    /// default, for example Uzun(y, "responseCode", 0), a missing code reads as 0.
    /// </summary>
    private static long Uzun(XElement e, string ad, long? varsayilan = null)
    {
        var s = Metin(e, ad);
        if (s != null && long.TryParse(s, out var v)) return v;
        return varsayilan ?? throw new EDefterHatasi(
            $"Garbebex yanıtında beklenen '{ad}' alanı yok veya sayı değil ('{e.Name.LocalName}'). " +
            "Garbebex servisi değişmiş olabilir; 'Servis Kontrolü' raporuna bakın.");
    }
    /// <summary>
    /// long.TryParse fails on null, so a missing element yields null rather than an exception.
    /// </summary>
    private static long? UzunVeyaNull(XElement e, string ad) => long.TryParse(Metin(e, ad), out var v) ? v : null;

    // -- Servis İşlemleri -------------------------------------------------------
    /// <summary>Şirket girişi. Yanıt: token + şirket listesi (login).</summary>
    public async Task<GirisSonucu> Giris(long musteriNo, string kullanici, string parola, int yil, int ay)
    {
        // Year is sent as text and month as two digits, so month 3 becomes "03".
        var y = await Cagir("login", new()
        {
            ["musteriId"] = musteriNo,
            ["kullaniciAdi"] = kullanici,
            ["parola"] = parola,
            ["yil"] = yil.ToString(),
            ["ay"] = ay.ToString("00"),
            ["versiyon"] = Profil.IstemciSurumu
        });
        // Token is stored before the company list is parsed, so a later parse failure still leaves
        // the session token available.
        Token = Metin(y, "token") ?? throw new EDefterHatasi("Garbebex giriş yanıtında oturum anahtarı (token) yok.");
        // Each repeated sirketListesi child becomes one company; sirketId and donemId are
        // required, so one entry without them fails the whole login.
        var sirketler = y.Elements().Where(e => e.Name.LocalName == "sirketListesi").Select(s => new Sirket(
            Uzun(s, "sirketId"), Uzun(s, "donemId"), Metin(s, "kisaAd") ?? "", Metin(s, "donemBas") ?? "",
            Metin(s, "donemBit") ?? "", Metin(s, "vergiNo"), UzunVeyaNull(s, "tckNo"), Metin(s, "subeNo"),
            Metin(s, "eenvanter"), Metin(s, "hukukiMahiyet"))).ToList();

        // Only logs the distinct legal-form values, with "(boş)" standing for companies that have
        // none.
        var mahiyet = sirketler.Select(x => x.HukukiMahiyet ?? "(boş)").Distinct().ToList();
        Log.Detay("Garbebex hukuki mahiyet değerleri: " + string.Join(" | ", mahiyet));
        return new GirisSonucu(Token, Metin(y, "versiyon"), Metin(y, "versiyonLink"),
            bool.TryParse(Metin(y, "versiyonDevamEt"), out var de) ? de : null, sirketler);
    }

    /// <summary>Şirketin verilen tarihteki Garbebex donemId bilgisini getirir (getDonem).</summary>
    public async Task<long> DonemBul(long sirketId, DateTime tarih)
    {
        var y = await Cagir("getDonem", new()
        {
            ["sirketId"] = sirketId,
            ["tarih"] = tarih.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        });
        return Uzun(y, "donemId");
    }

    /// <summary>Şirket-donem-yıl-ay için e-Defter parçalarının listesi (defterListesi).</summary>
    public async Task<List<DefterNo>> DefterListesi(long donemId, int yil, int ay, long? logId = null)
    {
        var y = await Cagir("defterListesi", new()
        {
            ["donemId"] = donemId,
            ["logId"] = logId,
            ["yil"] = yil.ToString(),
            ["ay"] = ay.ToString("00")
        });
        // Entries without donemId fall back to the requested period; logId and siraNo default to
        // 0, and partNo is required.
        return y.Elements().Where(e => e.Name.LocalName == "defterListesi").Select(d => new DefterNo(
            Uzun(d, "donemId", donemId), Uzun(d, "logId", 0), Uzun(d, "partNo"),
            Uzun(d, "siraNo", 0), Metin(d, "basTarih") ?? "", Metin(d, "bitTarih") ?? "",
            Metin(d, "envanterDefteri"))).ToList();
    }

    /// <summary>donemId+yil+ay için e-Defter parçalarının listesi (defterListesiByYilAy).
    /// Yanıt alan adları defterListesi ile aynı.</summary>
    public async Task<List<DefterNo>> DefterListesiByYilAy(long donemId, int yil, int ay)
    {
        var y = await Cagir("defterListesiByYilAy", new()
        {
            ["donemId"] = donemId,
            ["yil"] = yil.ToString(),
            ["ay"] = ay.ToString("00"),
            ["tip"] = null
        });
        return y.Elements().Where(e => e.Name.LocalName == "defterListesi").Select(d => new DefterNo(
            Uzun(d, "donemId", donemId), Uzun(d, "logId", 0), Uzun(d, "partNo"),
            Uzun(d, "siraNo", 0), Metin(d, "basTarih") ?? "", Metin(d, "bitTarih") ?? "",
            Metin(d, "envanterDefteri"))).ToList();
    }

    /// <summary>Ayın defter parçaları: önce defterListesi, hiç yoksa defterListesiByYilAy.
    /// Envanter defteri bilgisi dolu olan kayıtlar dışarıda bırakılır.</summary>
    public async Task<List<DefterNo>> AyinParcalari(long donemId, int yil, int ay)
    {
        // Entries with an inventory ledger value are dropped. The second operation is tried only
        // when this filtered list is empty, not when the first call fails.
        var liste = (await DefterListesi(donemId, yil, ay)).Where(d => d.EnvanterDefteri == null).ToList();
        if (liste.Count > 0) return liste;
        return (await DefterListesiByYilAy(donemId, yil, ay)).Where(d => d.EnvanterDefteri == null).ToList();
    }

    /// <summary>Son defter parçasını ve en son numaralandırılmamış fiş sayısını verir (sonPartBilgi).</summary>
    public async Task<(DefterNo? SonParca, int FisSayisi, int IlkGunNumSizFisSayisi, string? Mesaj)>
        SonPartBilgi(long donemId, DateTime bas, DateTime bit)
    {
        var y = await Cagir("sonPartBilgi", new()
        {
            ["donemId"] = donemId,
            ["basTarih"] = bas.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            ["bitTarih"] = bit.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        });
        // A reply without defterNoObj means there is no last part, and the first tuple item is
        // null.
        var dn = Al(y, "defterNoObj");
        return (dn == null ? null : new DefterNo(
            Uzun(dn, "donemId", donemId), Uzun(dn, "logId", 0), Uzun(dn, "partNo", 0),
            Uzun(dn, "siraNo", 0), Metin(dn, "basTarih") ?? "", Metin(dn, "bitTarih") ?? "", null),
            (int)Uzun(y, "fisSayisi", 0), (int)Uzun(y, "numaralandirilmamisIlkGunFisSayisi", 0), Metin(y, "mesaj"));
    }

    /// <summary>Ayın tamamı için defter oluşturmayı başlatır ve logId'yi döndürür (defterOlustur).
    /// Sonuç defterDurum ile izlenir.</summary>
    public async Task<long> DefterOlustur(long donemId, int yil, int ay, int parttakiFisSayisi = 0)
    {
        // The range always spans the whole month: for month 2 of a leap year, bit is day 29.
        var bas = new DateTime(yil, ay, 1);
        var bit = bas.AddMonths(1).AddDays(-1);
        var y = await Cagir("defterOlustur", new()
        {
            ["donemId"] = donemId,
            ["yil"] = yil.ToString(),
            ["ay"] = ay.ToString("00"),
            ["basTarih"] = bas.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            ["bitTarih"] = bit.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            ["parttakiFisSayisi"] = parttakiFisSayisi
        });
        // The logId is required, since it is the only handle for polling defterDurum.
        return Uzun(y, "logId");
    }

    /// <summary>Oluşturulan defterin durumunu verir (defterDurum): başarı bilgisi, tarih ve mesaj.
    /// Garbebex hata kodu döndürürse yalnız mesaj dolu gelir.</summary>
    public async Task<(int? Basarili, string? Tarih, string? Mesaj)> DefterDurum(long donemId, long logId)
    {
        var y = await Cagir("defterDurum", new()
        {
            ["donemId"] = donemId,
            ["logId"] = logId
        }, cevapKoduKontrol: false);
        var kod = Uzun(y, "responseCode", 0);
        if (kod != 0)
            return (null, null, Metin(y, "responseMessage"));
        return ((int?)UzunVeyaNull(y, "basarili"), Metin(y, "tarih"), Metin(y, "responseMessage"));
    }

    /// <summary>Defter oluşturma sonuç mesajının bilinen hata kalıplarından birini içerip içermediğini söyler.</summary>
    public static bool HataMesajiMi(string? m) =>
        !string.IsNullOrWhiteSpace(m) &&
        System.Text.RegularExpressions.Regex.IsMatch(m!,
            @"nolu\s*fi[şs]|hata|girilmeli|mevcut\b|bulunamad|başarısız|olu[şs]turulamad|eksik|ge[çc]ersiz",
            RegexOptions.IgnoreCase);

    /// <summary>defterOlustur başlatır ve nihai sonucu bekler. defterDurum: responseCode 0 ve basarili 1 = tamamlandı;
    /// basarili 2, hata kalıbı içeren mesaj veya sıfırdan farklı kod hatadır; diğer durumlarda mesaj ilerleme olarak bildirilir.</summary>
    public async Task DefterOlusturVeBekle(long donemId, int yil, int ay, Action<string>? ilerleme = null, CancellationToken iptal = default)
    {
        var logId = await DefterOlustur(donemId, yil, ay, 0);
        string? onceki = null;
        var ayni = 0;
        var bitis = DateTime.Now.AddMinutes(6);
        while (true)
        {
            iptal.ThrowIfCancellationRequested();
            // defterDurum is called directly rather than through DefterDurum because the raw
            // basarili value is needed, including 2, which means failure.
            var durum = await Cagir("defterDurum", new()
            {
                ["donemId"] = donemId,
                ["logId"] = logId
            }, cevapKoduKontrol: false);
            var rc = Uzun(durum, "responseCode", 0);
            var basarili = UzunVeyaNull(durum, "basarili");
            var m = (Metin(durum, "responseMessage") ?? "").Trim();
            Log.Detay($"Garbebex defterDurum: kod={rc} basarili={basarili?.ToString() ?? "-"} {m}");
            // A null basarili with code 0 and a neutral message is treated as still running.
            if (rc == 0 && basarili == 1) return;
            if (rc == 0 && basarili != 2 && !HataMesajiMi(m)) { /* ara durum: bekle */ }
            else throw new EDefterHatasi(m.Length > 0 ? m : $"Garbebex defteri oluşturamadı (kod {rc}).");
            // Counts consecutive identical messages; 40 repeats of the same non-empty message
            // means 41 equal replies, about two minutes at the three-second interval.
            ayni = m == onceki ? ayni + 1 : 0;
            onceki = m;
            // The six-minute deadline is measured from before the first status call, so it
            // includes time spent waiting on the server.
            if (DateTime.Now > bitis || (ayni >= 40 && m.Length > 0))
                throw new EDefterHatasi("Garbebex yanıt vermedi (zaman aşımı). Son durum: " + (m.Length > 0 ? m : "-"));
            // Progress is reported only for intermediate states, never for the final success or
            // failure.
            ilerleme?.Invoke(m);
            // Cancellation during the delay surfaces as a cancellation exception, not as
            // EDefterHatasi.
            await Task.Delay(3000, iptal);
        }
    }

    /// <summary>Ayın defterini siler (defterSil).</summary>
    public async Task DefterSil(long donemId, int yil, int ay, bool envanter = false)
    {
        await Cagir("defterSil", new()
        {
            ["donemId"] = donemId,
            ["yil"] = yil.ToString(),
            ["ay"] = ay.ToString("00"),
            ["envanterMi"] = envanter
        });
    }

    /// <summary>Verilen defter parçasının özet alanını yazar (updateOzet).</summary>
    public async Task UpdateOzet(long donemId, long partNo, string tip, string ozet)
    {
        await Cagir("updateOzet", new()
        {
            ["donemId"] = donemId,
            ["partNo"] = partNo,
            ["tip"] = tip,
            ["ozet"] = ozet
        });
    }

    /// <summary>Defter parçasının özet alanını getirir (getOzet).</summary>
    public async Task<string?> Ozet(long donemId, long partNo, string tip)
    {
        var y = await Cagir("getOzet", new()
        {
            ["donemId"] = donemId,
            ["partNo"] = partNo,
            ["tip"] = tip
        });
        return Metin(y, "ozet");
    }

    /// <summary>Garbebex'da XML oluşturmayı başlatır (xmlOlustur) ve xmlDurum hazır kodunu döndürene kadar bekler.</summary>
    public async Task XmlDogrula(Sirket sirket, long donemId, long partNo, string tip, Action<string>? ilerleme = null, CancellationToken iptal = default)
    {
        // A new dictionary is built for each call because Cagir adds the token entry to the
        // dictionary it receives.
        Dictionary<string, object?> Degerler() => new()
        {
            ["donemId"] = donemId,
            ["sirketId"] = sirket.SirketId,
            ["defterNo"] = partNo.ToString(),
            ["defterTipi"] = tip
        };
        await Cagir("xmlOlustur", Degerler());
        // The delay comes before each status check, and the counter starts at 0, so up to
        // XmlDurumAzamiDeneme + 1 checks run before the timeout error.
        for (var deneme = 0; ; deneme++)
        {
            iptal.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromSeconds(Profil.XmlDurumBeklemeSn), iptal);
            var y = await Cagir("xmlDurum", Degerler());
            // A missing kod reads as -1.
            var kod = Uzun(y, "kod", -1);
            ilerleme?.Invoke(Metin(y, "durum") ?? kod.ToString());
            if (kod == Profil.XmlHazirKodu) return;
            if (deneme >= Profil.XmlDurumAzamiDeneme)
                throw new EDefterHatasi($"Garbebex {tip} XML'ini zamanında hazırlayamadı (son durum: {Metin(y, "durum")}, kod {kod}).");
        }
    }

    /// <summary>Garbebex'da XML oluşturur, hazır olmasını bekler ve dosyayı indirir (Download).
    /// Dosya hazır değilse birkaç kez yeniden dener.</summary>
    /// <returns>Dosya adı (uzantısız) + ZIP içeriği.</returns>
    public async Task<(string DosyaAdi, byte[] Icerik)> XmlIndir(Sirket sirket, long donemId, long partNo, string tip, IProgress<string>? ilerleme = null, CancellationToken iptal = default)
    {
        // Rebuilt on each call for the same reason as in XmlDogrula: Cagir adds the token to the
        // dictionary it is given.
        Dictionary<string, object?> Degerler() => new()
        {
            ["donemId"] = donemId,
            ["sirketId"] = sirket.SirketId,
            ["defterNo"] = partNo.ToString(),
            ["defterTipi"] = tip
        };

        async Task XmlDurumBekle()
        {
            // Unlike XmlDogrula, the delay here comes after each check, including the check that
            // reports the ready code.
            for (var bekleme = 0; ; bekleme++)
            {
                iptal.ThrowIfCancellationRequested();
                var y = await Cagir("xmlDurum", Degerler());
                var kod = Uzun(y, "kod", -1);
                ilerleme?.Report($"{tip} XML'i Garbebex'da hazırlanıyor: " + (Metin(y, "durum") ?? kod.ToString()));
                await Task.Delay(TimeSpan.FromSeconds(Profil.XmlDurumBeklemeSn), iptal);
                if (kod == Profil.XmlHazirKodu) return;
                if (bekleme >= Profil.XmlDurumAzamiDeneme)
                    throw new EDefterHatasi($"Garbebex {tip} XML'ini zamanında hazırlayamadı (son durum: {Metin(y, "durum")}, kod {kod}).");
            }
        }

        await Cagir("xmlOlustur", Degerler());
        HttpResponseMessage? cevap = null;
        // At most four download attempts are made; the inner XmlDurumBekle runs again before each
        // one.
        for (var deneme = 1; ; deneme++)
        {
            await XmlDurumBekle();

            var url = $"{Profil.DownloadUrl}?token={Token}&sirketId={sirket.SirketId}&donemId={donemId}&defterNo={partNo}&defterTipi={tip}";
            Log.Detay($"Garbebex Download: sirketId={sirket.SirketId} donemId={donemId} defterNo={partNo} defterTipi={tip} (deneme {deneme})");
            // A not-ready response is disposed in the errmsg branch below; the final one is
            // disposed by the using block below.
            cevap = await _http.PostAsync(url, null, iptal);
            // An errmsg header means the file is not ready; it is checked before the HTTP status.
            if (cevap.Headers.TryGetValues("errmsg", out var em))
            {
                string msg;
                // The header value is tried as Base64-encoded UTF-8 first, and used as raw text if
                // decoding fails.
                try { msg = Encoding.UTF8.GetString(Convert.FromBase64String(em.First())); }
                catch { msg = em.First(); }
                Log.Detay("Garbebex Download errmsg: " + msg);
                // Released here, so no exit from the waits and retries below leaves it open.
                cevap.Dispose();
                if (deneme >= 4)
                    throw new EDefterHatasi($"Garbebex {tip} dosyasını vermedi: {msg} " +
                        $"(şirket {sirket.SirketId}, dönem {donemId}, parça {partNo}; {deneme} deneme)");
                ilerleme?.Report($"Garbebex {tip} dosyası henüz hazır değil ({msg}), yeniden deneniyor...");
                // The wait grows linearly: with a 5-second setting, attempts 1, 2 and 3 wait 5, 10
                // and 15 seconds.
                await Task.Delay(TimeSpan.FromSeconds(Profil.XmlDurumBeklemeSn * deneme), iptal);
                // ikinci başarısız denemeden sonra XML yeniden oluşturulur
                if (deneme == 2) await Cagir("xmlOlustur", Degerler());
                continue;
            }
            break;
        }

        using (cevap)
        {
            if (!cevap.IsSuccessStatusCode)
                throw new EDefterHatasi($"Garbebex indirme hatası: HTTP {(int)cevap.StatusCode}");
            // The name comes from the dosya_adi header, then from Content-Disposition, and finally
            // from a "{tip}-{partNo}" fallback.
            var ad = cevap.Headers.TryGetValues("dosya_adi", out var d)
                ? d.First()
                : cevap.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? $"{tip}-{partNo}";
            var icerik = await cevap.Content.ReadAsByteArrayAsync(iptal);
            // ZIP archives start with the bytes "PK"; a reply shorter than 4 bytes is also
            // rejected.
            if (icerik.Length < 4 || icerik[0] != (byte)'P' || icerik[1] != (byte)'K')
                throw new EDefterHatasi($"Garbebex'dan gelen {tip} dosyası ZIP değil (içerik türü: {cevap.Content.Headers.ContentType}). " +
                    "İndirme servisi değişmiş olabilir.");
            // Any extension is stripped, so "x.zip" is returned as "x".
            return (Path.GetFileNameWithoutExtension(ad), icerik);
        }
    }

    /// <summary>
    /// The SOAP 1.1 envelope namespace, used both to build requests and to locate the Body in
    /// responses.
    /// </summary>
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
}
