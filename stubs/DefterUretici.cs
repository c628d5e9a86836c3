/*
 * Garbebex'nın defter XML'i üretme işi (xmlOlustur) yerine geçer: bir defter parçasının fişlerinden
 * e-Defter'in XBRL GL gövdesini (yevmiye Y, kebir K, beratlar YB/KB, defter raporu DR)
 * yazar ve Garbebex'nın XML doğrulamasının yakaladığı fiş hatalarını (tek satırlı fiş, borç ≠ alacak)
 * programın okuduğu metin biçiminde bildirir. Aynı veriden her seferinde aynı baytlar çıkar.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace TaltaVik.Stubs;

public static class DefterUretici
{
    private const string Xbrli = "http://www.xbrl.org/2003/instance";
    private const string GlCor = "http://www.xbrl.org/int/gl/cor/2006-10-25";
    private const string GlBus = "http://www.xbrl.org/int/gl/bus/2006-10-25";
    private const string Iso4217 = "http://www.xbrl.org/2003/iso4217";
    private const string Ds = "http://www.w3.org/2000/09/xmldsig#";
    private const string Baglam = "defter_context";

    public static readonly string[] Tipler = ["Y", "K", "YB", "KB", "DR"];

    /// <summary>{VKN/TCKN}-{yyyyMM}-{tip}-{siraNo:000000}</summary>
    public static string DosyaAdi(Sirket s, Parca p, string tip) =>
        $"{s.Kimlik}-{p.Bas:yyyyMM}-{tip}-{p.SiraNo:000000}";

    /// <summary>Parçanın numaralanmış fişleri, yevmiye sırasıyla.</summary>
    public static List<Fis> Fisleri(Sirket s, Parca p) =>
        s.Araliktaki(p.Bas, p.Bit).Where(f => f.YevmiyeNo != null).OrderBy(f => f.YevmiyeNo).ToList();

    /// <summary>
    /// Garbebex'nın XML doğrulaması: her fişte en az iki satır, borç = alacak. Hata yoksa null; varsa
    /// "Hata. \n    1: …\n  (Fiş No: 00013 Fiş Tarihi: 2026-01-07) \n…" biçiminde metin.
    /// </summary>
    public static string? Dogrula(IEnumerable<Fis> fisler)
    {
        var sb = new StringBuilder();
        var n = 0;
        foreach (var f in fisler)
        {
            var yer = $"\n  (Fiş No: {f.FisNo} Fiş Tarihi: {f.Gun:yyyy-MM-dd}) \n";
            if (f.Satirlar.Count < 2)
                sb.Append($"    {++n}: gl-cor:entryHeader elemanı en az iki gl-cor:entryDetail elemanı içermelidir.{yer}");
            if (f.Borc != f.Alacak)
                sb.Append($"    {++n}: gl-bus:totalDebit elemanının değeri gl-bus:totalCredit elemanının değerine eşit olmalıdır.{yer}");
        }
        return n == 0 ? null : "Hata. \n" + sb;
    }

    /// <summary>Parçanın istenen türdeki gövdesi (UTF-8, BOM'suz, XML bildirimiyle).</summary>
    public static byte[] Uret(Sirket s, Parca p, List<Parca> ayinParcalari, string tip, IReadOnlyDictionary<string, string> belgeTurleri)
    {
        var fisler = Fisleri(s, p);
        var ayar = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false), Indent = true, IndentChars = "  ", NewLineChars = "\n",
        };
        using var bellek = new MemoryStream();
        using (var w = XmlWriter.Create(bellek, ayar))
        {
            w.WriteStartDocument();
            w.WriteStartElement("xbrli", "xbrl", Xbrli);
            w.WriteAttributeString("xmlns", "gl-cor", null, GlCor);
            w.WriteAttributeString("xmlns", "gl-bus", null, GlBus);
            w.WriteAttributeString("xmlns", "iso4217", null, Iso4217);
            w.WriteAttributeString("xmlns", "ds", null, Ds);

            w.WriteStartElement("xbrli", "context", Xbrli);
            w.WriteAttributeString("id", Baglam);
            w.WriteStartElement("xbrli", "entity", Xbrli);
            w.WriteElementString("xbrli", "identifier", Xbrli, s.Kimlik);
            w.WriteEndElement();
            w.WriteStartElement("xbrli", "period", Xbrli);
            w.WriteElementString("xbrli", "instant", Xbrli, Gun(p.Bit));
            w.WriteEndElement();
            w.WriteEndElement();
            Birim(w, "try", "iso4217:TRY");
            Birim(w, "countable", "xbrli:pure");

            w.WriteStartElement("gl-cor", "accountingEntries", GlCor);
            w.WriteStartElement("gl-cor", "documentInfo", GlCor);
            w.WriteElementString("gl-cor", "entriesType", GlCor, tip switch
            {
                "Y" => "journal", "K" => "ledger", "YB" or "KB" => "berat", _ => "report",
            });
            w.WriteElementString("gl-cor", "uniqueID", GlCor, DosyaAdi(s, p, tip));
            w.WriteElementString("gl-cor", "creationDate", GlCor, Gun(GarbebexVeri.Tarih(p.OlusturmaTarihi)));
            w.WriteElementString("gl-cor", "periodCoveredStart", GlCor, Gun(p.Bas));
            w.WriteElementString("gl-cor", "periodCoveredEnd", GlCor, Gun(p.Bit));
            w.WriteEndElement();
            w.WriteStartElement("gl-cor", "entityInformation", GlCor);
            w.WriteStartElement("gl-bus", "organizationIdentifiers", GlBus);
            w.WriteElementString("gl-bus", "organizationIdentifier", GlBus, s.Kimlik);
            w.WriteElementString("gl-bus", "organizationDescription", GlBus, s.KisaAd);
            w.WriteEndElement();
            w.WriteEndElement();

            switch (tip)
            {
                case "Y":
                    foreach (var f in fisler)
                        Kayit(w, f.Gun, f.YevmiyeNo!.Value, f.Satirlar.Select(st => (st, f.Gun)).ToList(), belgeTurleri);
                    break;
                case "K":
                    // Kebir: hesap başına bir kayıt, satırları tarih (sonra yevmiye) sırasıyla.
                    var hesaplar = fisler
                        .SelectMany(f => f.Satirlar.Select((st, i) => (st, f, i)))
                        .GroupBy(x => x.st.HesapKodu)
                        .OrderBy(g => g.Key, StringComparer.Ordinal)
                        .ToList();
                    var no = 0;
                    foreach (var h in hesaplar)
                    {
                        var satirlar = h.OrderBy(x => x.f.Gun).ThenBy(x => x.f.YevmiyeNo).ThenBy(x => x.i)
                            .Select(x => (x.st, x.f.Gun)).ToList();
                        Kayit(w, satirlar[0].Gun, ++no, satirlar, belgeTurleri);
                    }
                    break;
                case "YB":
                case "KB":
                    w.WriteStartElement("gl-bus", "measurableQuantity", GlBus);
                    w.WriteAttributeString("unitRef", "countable");
                    w.WriteAttributeString("contextRef", Baglam);
                    w.WriteString("0.00");
                    w.WriteEndElement();
                    w.WriteElementString("gl-cor", "entryNumberCounter", GlCor, fisler.Count.ToString(CultureInfo.InvariantCulture));
                    break;
                case "DR":
                    foreach (var ap in ayinParcalari.OrderBy(x => x.SiraNo))
                        foreach (var t in new[] { "Y", "K" })
                        {
                            w.WriteStartElement("gl-cor", "entryHeader", GlCor);
                            w.WriteElementString("gl-cor", "entryComment", GlCor, DosyaAdi(s, ap, t) + ".xml");
                            w.WriteEndElement();
                        }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(tip), tip, "Bilinmeyen defter tipi.");
            }
            w.WriteEndElement(); // accountingEntries
            w.WriteEndElement(); // xbrl
            w.WriteEndDocument();
        }
        return bellek.ToArray();
    }

    private static void Birim(XmlWriter w, string id, string olcu)
    {
        w.WriteStartElement("xbrli", "unit", Xbrli);
        w.WriteAttributeString("id", id);
        w.WriteElementString("xbrli", "measure", Xbrli, olcu);
        w.WriteEndElement();
    }

    private static void Kayit(XmlWriter w, DateTime tarih, long no, List<(FisSatiri St, DateTime Gun)> satirlar,
        IReadOnlyDictionary<string, string> belgeTurleri)
    {
        w.WriteStartElement("gl-cor", "entryHeader", GlCor);
        w.WriteElementString("gl-cor", "enteredDate", GlCor, Gun(tarih));
        w.WriteElementString("gl-cor", "entryNumber", GlCor, no.ToString(CultureInfo.InvariantCulture));
        Tutar(w, GlBus, "gl-bus", "totalDebit", satirlar.Where(x => x.St.BorcMu).Sum(x => x.St.Tutar));
        Tutar(w, GlBus, "gl-bus", "totalCredit", satirlar.Where(x => !x.St.BorcMu).Sum(x => x.St.Tutar));
        var satirNo = 0;
        foreach (var (st, gun) in satirlar)
        {
            w.WriteStartElement("gl-cor", "entryDetail", GlCor);
            w.WriteElementString("gl-cor", "lineNumber", GlCor, (++satirNo).ToString(CultureInfo.InvariantCulture));
            w.WriteStartElement("gl-cor", "account", GlCor);
            w.WriteElementString("gl-cor", "accountMainID", GlCor, st.HesapKodu);
            w.WriteElementString("gl-cor", "accountMainDescription", GlCor, st.HesapAdi);
            w.WriteEndElement();
            Tutar(w, GlCor, "gl-cor", "amount", st.Tutar);
            w.WriteElementString("gl-cor", "debitCreditCode", GlCor, st.BorcMu ? "D" : "C");
            w.WriteElementString("gl-cor", "postingDate", GlCor, Gun(gun));
            w.WriteElementString("gl-cor", "documentType", GlCor,
                belgeTurleri.GetValueOrDefault(st.BelgeTuru?.Trim() ?? "") ?? st.BelgeTuru ?? "");
            w.WriteElementString("gl-cor", "documentNumber", GlCor, st.BelgeNo ?? "");
            w.WriteElementString("gl-cor", "documentDate", GlCor,
                GarbebexVeri.TarihMi(st.BelgeTarihi, out var bt) ? Gun(bt) : st.BelgeTarihi ?? "");
            w.WriteEndElement();
        }
        w.WriteEndElement();
    }

    private static void Tutar(XmlWriter w, string ns, string onek, string ad, decimal deger)
    {
        w.WriteStartElement(onek, ad, ns);
        w.WriteAttributeString("unitRef", "try");
        w.WriteString(deger.ToString("0.00", CultureInfo.InvariantCulture));
        w.WriteEndElement();
    }

    private static string Gun(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
