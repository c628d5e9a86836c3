/*
 * Licence data the server signs and the client only verifies; every field except the format
 * version must be set at construction.
 */
namespace TaltaVik.Sunucu.Sozlesme;

/// <summary>
/// Lisans belgesi. Sunucu tarafından imzalanır; istemci yalnız doğrular.
/// Zaman bilgisi UTC.
/// </summary>
public sealed record LisansBelgesi
{
    /// <summary>Belge biçiminin sürümü.</summary>
    public int Surum { get; init; } = GuncelSurum;
    /// <summary>
    /// Dogrula returns null for any document whose Surum is not this value.
    /// </summary>
    public const int GuncelSurum = 1;

    public required Guid LisansId { get; init; }

    /// <summary>Büronun kimliği.</summary>
    public required Guid BuroId { get; init; }

    /// <summary>Büronun unvanı.</summary>
    public required string BuroUnvani { get; init; }

    public required Guid CihazId { get; init; }

    /// <summary>Verilen dönemin başı.</summary>
    public required DateTimeOffset DonemBaslangicUtc { get; init; }

    /// <summary>Verilen dönemin sonu.</summary>
    public required DateTimeOffset DonemBitisUtc { get; init; }

    /// <summary>
    /// Dogrula accepts the document from five minutes before VerilisUtc through GecerlilikSonuUtc
    /// inclusive.
    /// </summary>
    public required DateTimeOffset VerilisUtc { get; init; }
    public required DateTimeOffset GecerlilikSonuUtc { get; init; }

    public required int AzamiMukellef { get; init; }

    public required bool EmanetAcik { get; init; }
}
