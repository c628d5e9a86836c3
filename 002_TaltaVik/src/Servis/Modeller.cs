/*
 * Records for company, period and ledger-part data returned by the service, plus the login result.
 * Sirket.Kimlik chooses which identifier to show.
 */
namespace TaltaVik.Servis;

/// <summary>Şirket/defter tanımı (DonemGiris response).</summary>
public record Sirket(long SirketId, long DonemId, string KisaAd, string DonemBas, string DonemBit,
    string? VergiNo, long? TckNo, string? SubeNo = null, string? Eenvanter = null, string? HukukiMahiyet = null)
{
    /// <summary>
    /// An 11-digit TckNo wins, then a non-blank VergiNo, then any TckNo text, else empty; e.g.
    /// TckNo 12345 with blank VergiNo gives "12345".
    /// </summary>
    public string Kimlik => TckNo is long tck && tck.ToString().Length == 11
        ? tck.ToString()
        : !string.IsNullOrWhiteSpace(VergiNo) ? VergiNo! : (TckNo?.ToString() ?? "");
    public override string ToString() => $"{KisaAd} ({Kimlik}) {DonemBas}-{DonemBit}";
}

/// <summary>Defter no (DonemListesi).</summary>
public record DefterNo(long DonemId, long LogId, long PartNo, long SiraNo,
    string BasTarih, string BitTarih, string? EnvanterDefteri)
{
    /// <summary>GİB ParcaEki 6 hanelidir (ör. 000001).</summary>
    public string ParcaEki => SiraNo.ToString("000000");
}

/// <summary>
/// The null-allowed version fields can be missing from the server reply.
/// </summary>
public record GirisSonucu(string Token, string? SunucuSurumu, string? SurumLinki,
    bool? SurumleDevamEdilebilir, List<Sirket> Sirketler);
