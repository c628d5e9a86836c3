/*
 * Exists for net48/Mono: the RDN type newer .NET returns from EnumerateRelativeDistinguishedNames,
 * with the members the program calls.
 */
using System.Formats.Asn1;

namespace System.Security.Cryptography.X509Certificates;

internal sealed class X500RelativeDistinguishedName(byte[] der)
{
    public ReadOnlyMemory<byte> RawData { get; } = der;

    private AsnReader IlkOge() => new AsnReader(der, AsnEncodingRules.DER).ReadSetOf().ReadSequence();

    public Oid GetSingleElementType() => new(IlkOge().ReadObjectIdentifier());

    /// <summary>The value of a string type; null for any other type.</summary>
    public string? GetSingleElementValue()
    {
        var oge = IlkOge();
        oge.ReadObjectIdentifier();
        var etiket = oge.PeekTag();
        if (etiket.TagClass != TagClass.Universal) return null;
        try { return oge.ReadCharacterString((UniversalTagNumber)etiket.TagValue); }
        catch (Exception e) when (e is ArgumentException or AsnContentException) { return null; }
    }
}
