/*
 * Exists for net48/Mono only: the DSASignatureFormat overloads of ECDsa which newer .NET has
 * and net48 lacks. Public, so the program uses them too.
 */
using System.Formats.Asn1;

namespace System.Security.Cryptography;

public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}

public static class DSASignatureFormatUyumu
{
    extension(ECDsa ec)
    {
        public byte[] SignData(byte[] veri, HashAlgorithmName alg, DSASignatureFormat bicim) =>
            ec.SignHash(Ozet(veri, alg), bicim);

        public bool VerifyData(byte[] veri, byte[] imza, HashAlgorithmName alg, DSASignatureFormat bicim) =>
            ec.VerifyHash(Ozet(veri, alg), imza, bicim);

        public byte[] SignHash(byte[] ozet, DSASignatureFormat bicim)
        {
            var ham = ec.SignHash(ozet);
            // The plain SignHash call already gives fixed-width r||s, so only the DER choice needs
            // a conversion.
            return bicim == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? ham : DereCevir(ham);
        }

        public bool VerifyHash(byte[] ozet, byte[] imza, DSASignatureFormat bicim)
        {
            if (bicim == DSASignatureFormat.IeeeP1363FixedFieldConcatenation) return ec.VerifyHash(ozet, imza);
            // The field width is the key size in bytes, rounded up. For a 521-bit key, (521+7)/8 =
            // 66. Malformed DER returns false instead of throwing.
            try { return ec.VerifyHash(ozet, P1363eCevir(imza, (ec.KeySize + 7) / 8)); }
            catch (AsnContentException) { return false; }
        }
    }

    private static byte[] Ozet(byte[] veri, HashAlgorithmName alg)
    {
        using var h = IncrementalHash.CreateHash(alg);
        h.AppendData(veri);
        return h.GetHashAndReset();
    }

    /// <summary>r||s → SEQUENCE { INTEGER r, INTEGER s }.</summary>
    private static byte[] DereCevir(byte[] ham)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            // r and s fill equal halves. WriteIntegerUnsigned drops leading zeros and adds a 0x00
            // byte when the top bit is set, so both INTEGERs stay positive.
            var yari = ham.Length / 2;
            w.WriteIntegerUnsigned(ham.AsSpan(0, yari));
            w.WriteIntegerUnsigned(ham.AsSpan(yari));
        }
        return w.Encode();
    }

    private static byte[] P1363eCevir(byte[] der, int alan)
    {
        var r = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        var sonuc = new byte[2 * alan];
        foreach (var (i, deger) in new[] { (0, r.ReadIntegerBytes()), (1, r.ReadIntegerBytes()) })
        {
            // DER may add a leading zero to keep an integer positive. That zero is stripped so the
            // value can fit its field.
            var s = deger.Span;
            while (s.Length > 0 && s[0] == 0) s = s.Slice(1);
            // A value longer than the field cannot match this key. VerifyHash catches this and
            // returns false.
            if (s.Length > alan) throw new AsnContentException();
            // Right-aligns each value in its half. With alan 32, a 31-byte r starts at offset 1
            // and a 31-byte s at 33, leaving zero padding.
            s.CopyTo(sonuc.AsSpan((i + 1) * alan - s.Length));
        }
        return sonuc;
    }
}
