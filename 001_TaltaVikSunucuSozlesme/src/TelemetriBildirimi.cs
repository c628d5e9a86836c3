/*
 * Telemetry report where either timestamp may be null.
 */
namespace TaltaVik.Sunucu.Sozlesme;

public sealed record TelemetriBildirimi(
    string UygulamaSurumu,
    DateTimeOffset? SonYedekUtc,
    DateTimeOffset? SonGonderimUtc,
    IReadOnlyList<string> HataKodlari);
