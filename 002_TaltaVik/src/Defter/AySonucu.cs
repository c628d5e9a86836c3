/*
 * Records one month's output: HazirDosya pairs a signed file's ledger type with its path, and
 * AySonucu groups a company's files and packages.
 */
using System.IO.Compression;
using TaltaVik.Dogrulama;

namespace TaltaVik.Defter;

/// <summary>İmzalı dosya: defter türü ve dosya yolu.</summary>
public record HazirDosya(DefterTuru Tur, string Yol);

/// <summary>Bir aybaşının ürünü — şirket·ay·klasör ve üretilen dosyalar.</summary>
public record AySonucu(Servis.Sirket Sirket, int Yil, int Ay, string Klasor, List<HazirDosya> Dosyalar,
                       List<string> GibPaketleri)
{
    /// <summary>
    /// The month is zero-padded, so month 3 prints as 03; the counts are read from the lists at
    /// call time.
    /// </summary>
    public string Ozet => $"{Sirket.KisaAd} {Ay:00}/{Yil}: {Dosyalar.Count} dosya imzalandı, " +
                          $"{GibPaketleri.Count} GİB paketi hazır → {Klasor}";
}
