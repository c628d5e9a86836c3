/*
 * Exercises the main window's static tracking rules on plain records, with no window or network.
 * Classify a month's stage list into a cell kind. Number the notes shared by months. Read GİB
 * package status codes and error texts. Decide which months may be deleted. Carry the previous
 * month's state into the next month. Rows are built from named stages through small helpers, and
 * the assertions check returned tuples as well as the rows the rules modify.
 */
using TaltaVik.Arayuz;
using TaltaVik.Gib;
using TaltaVik.Servis;
using static TaltaVik.Arayuz.AnaForm;

namespace TaltaVik.Tests;

/// <summary>Ana pencerenin takip, GİB yorumu, sahipsiz defter ve ay sırası kuralları.</summary>
public class TakipKuralTestleri
{
    /// <summary>
    /// Two fixture companies with distinct ids, names and tax numbers, so grouping and note
    /// numbering can tell them apart.
    /// </summary>
    private static readonly Sirket A = new(1, 11, "ALFA", "01/01/2026", "31/12/2026", "1111111111", null);
    private static readonly Sirket B = new(2, 12, "BETA", "01/01/2026", "31/12/2026", "2222222222", null);

    private static KSatir Satir(string siradaki, params (string Ad, string Durum, KSonuc Sonuc)[] asamalar)
    {
        // Every row built here belongs to company A with month argument 5; only the next-step text
        // and the stages vary.
        var k = new KSatir(A, 5) { Siradaki = siradaki };
        foreach (var (ad, durum, sonuc) in asamalar) k.Asamalar.Add(new KAsama(ad, durum, sonuc));
        return k;
    }

    private static (string, string, KSonuc) Gecti(string ad, string durum) => (ad, durum, KSonuc.Gecti);
    private static (string, string, KSonuc) Takildi(string ad, string durum) => (ad, durum, KSonuc.Takildi);

    [Fact]
    public void Sinifla_once_sira_sonra_takilma_sonra_siradaki_adima_bakar()
    {
        // A stuck Sıra stage outranks any other stuck stage and gives Bekliyor.
        Assert.Equal(HTur.Bekliyor, Sinifla(Satir("", Takildi("Sıra", "Önceki ay takıldı"), Takildi("Kontrol", "✖ x"))).Item1);
        // With two stuck stages, the GİB one leads the message and the ledger stage is appended
        // after "ayrıca", with its marker dropped and its name shortened to Defter.
        var ikiTakilma = Sinifla(Satir("", Takildi("2. Defter Oluştur", "✖ klasör yok"), Takildi("GİB Portal", "✖ GİB reddetti (KB): sıra")));
        Assert.Equal((HTur.Hata, "GİB reddetti (KB): sıra — ayrıca Defter: klasör yok"), (ikiTakilma.Item1, ikiTakilma.Metin));
        // A stuck preparation stage is reported with the service prefix and without its ⛔ marker.
        Assert.Equal("Garbebex: eksik fiş", Sinifla(Satir("", Takildi("1. Garbebex Hazırlık", "⛔ eksik fiş"))).Metin);
        // 4. adım GİB onayından önce gelir; onaylı ay başka adımda Tamam sayılır.
        Assert.Equal(HTur.LucayaYaz, Sinifla(Satir("4. Garbebex e-Defter'e Yaz", Gecti("GİB Portal", "✔ GİB'de var"))).Item1);
        // The same approved portal status counts as done once the next step is step 3.
        Assert.Equal(HTur.Tamam, Sinifla(Satir("3. GİB'e Gönder", Gecti("GİB Portal", "✔ GİB'de var"))).Item1);
        var portalBaska = Gecti("GİB Portal", "◇ başka imza");
        // A portal result signed elsewhere means waiting when the next step is GİB approval;
        // otherwise it becomes a permission problem.
        Assert.Equal(HTur.Gib, Sinifla(Satir("3. GİB (onay bekleniyor)", portalBaska)).Item1);
        Assert.Equal(HTur.Yetki, Sinifla(Satir("3. GİB'e Gönder", portalBaska)).Item1);
        Assert.Equal(HTur.Yetki, Sinifla(Satir("2. Defter Oluştur", portalBaska)).Item1);
        // With no stages, step 2 maps to Imzala with no note.
        Assert.Equal((HTur.Imzala, "imzala (2. adım)", null), Sinifla(Satir("2. Defter Oluştur")));
        Assert.Equal(HTur.Olustur, Sinifla(Satir("1. Garbebex Hazırlık")).Item1);
    }

    [Fact]
    public void NotlariUret_ayni_notlu_aylari_tek_numarada_toplar_ve_siradakini_yazar()
    {
        // Builds a twelve-month row of empty cells and fills in the given months; each cell's
        // letter and job text are later set by the note numbering under test.
        TSatir Yap(Sirket s, params (int Ay, HTur Tur, string? Not)[] aylar)
        {
            var t = new TSatir(s);
            for (int i = 0; i < 12; i++) t.Aylar[i] = BosHucre;
            foreach (var (ay, tur, not) in aylar) t.Aylar[ay - 1] = new Hucre(tur, "", "", IsMetni(tur), not!);
            return t;
        }
        // Row a has months 3–4 sharing note x, month 7 with note y, month 9 as an error with no
        // note, and months 10–11 as permission issues.
        var a = Yap(A, (1, HTur.Tamam, null), (3, HTur.Hata, "x"), (4, HTur.Hata, "x"), (7, HTur.Hata, "y"), (9, HTur.Hata, null), (10, HTur.Yetki, null), (11, HTur.Yetki, null));
        var b = Yap(B, (1, HTur.Bekliyor, null), (2, HTur.Tamam, null), (5, HTur.Hata, "x"));
        var c = Yap(A, (1, HTur.Tamam, null), (2, HTur.Bekliyor, null));
        var d = Yap(B, (2, HTur.Bekliyor, null), (3, HTur.Imzala, null));
        var bos = Yap(A);

        var notlar = NotlariUret([a, b, c, d, bos]);

        // Consecutive months in a row with the same text form one range (03–04), and consecutive
        // Yetki months share one Y entry. A note-less error gets no number. b's month 5 reuses
        // text x but is numbered 3, because it lies in another company's row.
        Assert.Equal(["1|03–04|x", "2|07|y", "Y|10–11|", "3|05|x"],
            notlar.Select(n => $"{n.No}|{n.Aylar}|{(n.Tur == HTur.Yetki ? "" : n.Metin)}"));
        Assert.Equal(("1", "düzelt (not 1)"), (a.Aylar[3].Harf, a.Aylar[3].Is));
        // An error cell with no note is marked with ! instead of a number.
        Assert.Equal("!", a.Aylar[8].Harf);
        // Siradaki names the earliest month that needs work, with its job text. It is Tamam when
        // nothing is left and empty for a row with no months. Bekliyor months are skipped, as b
        // and d show.
        Assert.Equal(["03: düzelt (not 1)", "05: düzelt (not 3)", "Tamam", "03: imzala (2. adım)", ""], new[] { a, b, c, d, bos }.Select(x => x.Siradaki));
    }

    /// <summary>
    /// Feeds GibYorumla one KB and one YB package for a single month, KB first, each with either a
    /// status or an error text; beklenen says whether the month should already have been sent.
    /// </summary>
    private static (KAsama Asama, string? Not) Yorum(bool beklenen, params (GibDurum? Durum, string? Hata)[] kbYb) =>
        GibYorumla([.. kbYb.Select((x, i) => ($"1-202605-{(i == 0 ? "KB" : "YB")}-000000", x.Durum, x.Hata))], beklenen);

    [Fact]
    public void GibYorumla_onay_islenme_ret_baska_imza_ve_sorulamama_ayrimi()
    {
        GibDurum D(int kod, string aciklama = "") => new(kod, aciklama);
        // When both queries fail, the stage is stuck and shows the error text with a question-mark
        // prefix.
        var hepsiHata = Yorum(true, (null, "bağlantı yok"), (null, "bağlantı yok"));
        Assert.Equal((KSonuc.Takildi, "? GİB'e sorulamadı: bağlantı yok"), (hepsiHata.Asama.Sonuc, hepsiHata.Asama.Durum));
        Assert.NotNull(Yorum(false, (D(0), null), (D(0), null)).Not);   // gönderilmemiş ama GİB'de var: uyarı
        Assert.Null(Yorum(true, (D(0), null), (D(0), null)).Not);
        // An approved KB with YB still processing (-2) shows a waiting status.
        Assert.StartsWith("⏳", Yorum(true, (D(0), null), (D(-2), null)).Asama.Durum);
        // A YB rejection (-1) shows its reason, with the newline and the spaces after it collapsed
        // into one space.
        var red = Yorum(true, (D(0), null), (D(-1, "Bir önceki döneme ait\n beratı yok"), null)).Asama;
        Assert.Equal((KSonuc.Takildi, "✖ GİB reddetti (YB): Bir önceki döneme ait beratı yok"), (red.Sonuc, red.Durum));
        // A -1 whose text is a deletion reason is reported as deleted rather than rejected.
        Assert.StartsWith("✖ GİB paketi silinmiş (KB)", Yorum(true, (D(-1, "Mükellefin silme gerekçesi: x"), null), (D(0), null)).Asama.Durum);
        // Code 305 on both packages lets the stage pass.
        Assert.Equal(KSonuc.Gecti, Yorum(true, (D(305), null), (D(305), null)).Asama.Sonuc);
        // Geçici sunucu hatası ret sayılmaz: paket GİB'de eksik görünür.
        var gecici = Yorum(true, (D(0), null), (D(-1, "GİB sunucu hatası (HTTP 500)"), null)).Asama;
        Assert.Equal((KSonuc.Takildi, "✖ GİB'de eksik: YB yok (GİB sunucu hatası (HTTP 500))"), (gecici.Sonuc, gecici.Durum));
        var yarim = Yorum(true, (D(0), null), (null, "zaman aşımı")).Asama;
        Assert.StartsWith("? GİB'e sorulamadı (YB): zaman aşımı", yarim.Durum);
        // When sending is not yet expected, a missing package passes with a not-yet-sent note.
        var gonderilmemis = Yorum(false, (D(-1, "GİB geçici sunucu hatası"), null), (D(-1, "GİB geçici sunucu hatası"), null)).Asama;
        Assert.Equal((KSonuc.Gecti, "○ GİB'de yok (GİB geçici sunucu hatası) — henüz gönderilmemiş"), (gonderilmemis.Sonuc, gonderilmemis.Durum));
    }

    [Fact]
    public void PaketDurumu_hata_metnini_ve_durum_kodunu_sonuca_cevirir()
    {
        // Without a status, the bracketed code in the error text decides the result: 304 means not
        // found, 305 means another signature.
        Assert.Equal(PaketSonuc.Yok, PaketDurumu(null, "GİB hatası [304]: paket bulunamadı").Sonuc);
        Assert.Equal(PaketSonuc.BaskaImza, PaketDurumu(null, "GİB hatası [305]: yetki yok").Sonuc);
        // A server error becomes Bilinmiyor; only the first line of the text is kept, and a retry
        // hint is appended.
        Assert.Equal((PaketSonuc.Bilinmiyor, "? sorulamadı: GİB sunucu hatası (HTTP 503) — biraz sonra yeniden deneyin"),
            PaketDurumu(null, "GİB sunucu hatası (HTTP 503)\nayrıntı"));
        Assert.Equal(PaketSonuc.Bilinmiyor, PaketDurumu(null, null).Sonuc);
        Assert.Equal(PaketSonuc.Onayli, PaketDurumu(new GibDurum(0, ""), null).Sonuc);
        Assert.Equal(PaketSonuc.Isleniyor, PaketDurumu(new GibDurum(-2, ""), null).Sonuc);
        Assert.Equal(PaketSonuc.Yok, PaketDurumu(new GibDurum(-1, "Paket Bulunamadı"), null).Sonuc);
        Assert.Equal(PaketSonuc.BaskaImza, PaketDurumu(new GibDurum(305, ""), null).Sonuc);
        // A deletion reason is normalised: the doubled space and the newline become single spaces.
        Assert.Equal((PaketSonuc.Red, "✖ silinmiş: Mükellefin silme gerekçesi: hatalı"), PaketDurumu(new GibDurum(-1, "Mükellefin  silme gerekçesi:\nhatalı"), null));
        Assert.Equal("✖ reddedilmiş: imza geçersiz", PaketDurumu(new GibDurum(-1, "imza geçersiz"), null).Metin);
    }

    [Fact]
    public void GibYokMu_ve_GibSilinebilir_yalniz_GibDe_olmayan_ya_da_reddedilen_ayi_siler()
    {
        // A month counts as missing for code 304, a -1 with a "bulunamadı" text, or a [304] error;
        // a server error, a deletion or no answer at all does not.
        Assert.True(GibYokMu(new GibDurum(304, ""), null).Yok);
        Assert.True(GibYokMu(new GibDurum(-1, "Paket bulunamadı"), null).Yok);
        Assert.True(GibYokMu(null, "GİB hatası [304]").Yok);
        Assert.False(GibYokMu(null, "GİB sunucu hatası (HTTP 500)").Yok);
        Assert.False(GibYokMu(new GibDurum(-1, "Mükellefin silme gerekçesi"), null).Yok);
        Assert.False(GibYokMu(null, null).Yok);

        // A not-found error is deletable but is not a rejection. A rejection is deletable, flagged
        // as a rejection, and returns its trimmed reason with the tab collapsed.
        Assert.Equal((true, false), GibSilinebilir(null, "paket bulunamadı") is var (s, r, _) ? (s, r) : default);
        Assert.Equal((true, true, "GİB reddetti: önceki ay yok"), GibSilinebilir(new GibDurum(-1, " önceki\tay yok "), null));
        // Approved, processing, another signature, a temporary server error reported as -1, and a
        // timeout all prevent deletion.
        foreach (var (durum, hata) in new (GibDurum?, string?)[] { (new(0, ""), null), (new(-2, ""), null), (new(305, "yetki"), null),
                     (new(-1, "GİB servisi şu an yanıt vermiyor (HTTP 502, geçici sunucu hatası)"), null), (null, "zaman aşımı") })
            Assert.False(GibSilinebilir(durum, hata).Silinebilir, durum?.ToString() ?? hata);
    }

    [Fact]
    public void SecimKesintisizMi_secilen_aydan_sonraki_tum_adaylari_ister()
    {
        // Same company as B but with another period id, so its months form a separate group.
        var b2 = B with { DonemId = 99 };
        var adaylar = new List<SahipsizAy> { new(A, 9, 1, "", false), new(A, 10, 1, "", false), new(A, 11, 1, "", true), new(A, 12, 2, "", false), new(B, 4, 1, "", false), new(b2, 5, 1, "", false) };
        List<SahipsizAy> Sec(params int[] i) => [.. i.Select(x => adaylar[x])];
        // An empty selection, or one that runs through the last candidate of its group, is
        // accepted and returns null.
        Assert.Null(SecimKesintisizMi(adaylar, Sec()));
        Assert.Null(SecimKesintisizMi(adaylar, Sec(1, 2, 3, 4)));
        Assert.Null(SecimKesintisizMi(adaylar, Sec(5)));   // başka dönem ayrı grup
        // Selecting months 10 and 12 leaves 11 out, so the message names 11 as the later month
        // that must also be selected.
        Assert.Equal("ALFA: 10. ayı silmek için ondan sonraki 11 ayları da seçilmeli (Garbebex yalnızca son ayı siler).", SecimKesintisizMi(adaylar, Sec(1, 3)));
        // Selecting months 9 and 12 reports the later months as the range 10–12.
        Assert.Contains("09. ayı silmek için ondan sonraki 10–12", SecimKesintisizMi(adaylar, Sec(4, 0)));
    }

    [Fact]
    public void SiraDuzelt_ve_SiradakiniEngeller_onceki_aya_gore_bu_ayi_duzeltir()
    {
        // The previous month has not been created yet, but it is itself next in line at step 1.
        var onceki = Satir("1. Garbebex Hazırlık", Gecti("1. Garbebex Hazırlık", "○ Defter henüz oluşturulmadı"));
        KSatir Bu()
        {
            var b = Satir("", Takildi("1. Garbebex Hazırlık", "⛔ Önceki ay oluşturulmalı"), Gecti("2. Defter Oluştur", "○"));
            b.Uyarilar.AddRange(["Önceki ayın defteri yok", "başka"]);
            return b;
        }

        // When the previous month waits at the same step, SiraDuzelt turns this month's block into
        // a passed stage. That stage says to create this month after month 05. It also drops only
        // the previous-ledger warning, and the month does not block later ones.
        var k = Bu();
        SiraDuzelt(onceki, k);
        Assert.True(k.Gecti);
        Assert.Equal(("1. Garbebex Hazırlık", "○ 05. ay oluşturulduktan sonra oluşturulabilir"), (k.Asamalar[0].Ad, k.Asamalar[0].Durum));
        Assert.Equal(["başka"], k.Uyarilar);
        Assert.Equal("1. Garbebex Hazırlık (önceki aydan sonra)", k.Siradaki);
        Assert.False(SiradakiniEngeller(k, onceki));

        // Önceki ay takıldıysa ya da başka bir adımdaysa takılma kalır ve sonraki aylar engellenir.
        foreach (var o in new[] { Satir("1.", Takildi("Kontrol", "✖")), Satir("2. Defter Oluştur", Gecti("1. Garbebex Hazırlık", "✔")), null })
        {
            var b = Bu();
            SiraDuzelt(o, b);
            Assert.False(b.Gecti);
            Assert.True(SiradakiniEngeller(b, o));
        }
        // A GİB rejection following a stuck previous month does not block further months, but adds
        // exactly one warning that sending must wait.
        var sonraki = Satir("", Takildi("3. GİB", "✖ reddetti"));
        Assert.False(SiradakiniEngeller(sonraki, Satir("", Takildi("Kontrol", "✖"))));
        Assert.Equal("05. ay düzeltilmeden bu ay GİB'e gönderilemez (aylar sırayla gönderilir).", Assert.Single(sonraki.Uyarilar));
        // A row already stuck on Sıra keeps blocking later months without adding any warnings.
        var sirali = Satir("", Takildi("Sıra", "Önceki ay takıldığı için bu ay işlenemez"));
        Assert.True(SiradakiniEngeller(sirali, Satir("", Takildi("Kontrol", "✖"))));
        Assert.Empty(sirali.Uyarilar);
    }
}
