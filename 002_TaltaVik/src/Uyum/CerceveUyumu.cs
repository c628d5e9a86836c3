/*
 * Exists for net48/Mono: framework members newer .NET has and net48 lacks, written as C# 14
 * extension members so the call sites stay as written.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace TaltaVik;

internal static class CerceveUyumu
{
    extension(HttpStatusCode)
    {
        // Casting 429 gives the enum value that net48's HttpStatusCode has no name for, so
        // comparisons with a response's StatusCode read as they do on newer .NET.
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] anahtar, byte[] veri)
        {
            // A keyed HMACSHA256 is built and disposed on each call, which gives the one-shot form
            // of the static method.
            using var h = new HMACSHA256(anahtar);
            return h.ComputeHash(veri);
        }
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string zip, string klasor, bool overwriteFiles)
        {
            using var arsiv = ZipFile.OpenRead(zip);
            foreach (var g in arsiv.Entries)
            {
                var hedef = Path.GetFullPath(Path.Combine(klasor, g.FullName));
                // An entry with an empty Name is a directory entry, so only its folder is made. A
                // file entry gets its parent folder first, since ExtractToFile does not create it.
                // With overwriteFiles false, an existing target makes ExtractToFile throw.
                if (g.Name.Length == 0) { Directory.CreateDirectory(hedef); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
                g.ExtractToFile(hedef, overwriteFiles);
            }
        }
    }

    // MatchCollection is only a non-generic IEnumerable on net48.
    extension(MatchCollection eslesmeler)
    {
        // Cast<Match> turns the collection into an IEnumerable<Match> so the LINQ operator can
        // run.
        public IEnumerable<T> Select<T>(Func<Match, T> secici) => eslesmeler.Cast<Match>().Select(secici);
        public IEnumerable<T> SelectMany<T>(Func<Match, IEnumerable<T>> secici) => eslesmeler.Cast<Match>().SelectMany(secici);
    }

    extension(X500DistinguishedName ad)
    {
        /// <summary>Encoded order, or the reverse (display order) with reversed.</summary>
        public IEnumerable<X500RelativeDistinguishedName> EnumerateRelativeDistinguishedNames(bool reversed = true)
        {
            // RawData is DER: a SEQUENCE whose elements are the encoded RDN sets. Each one is
            // wrapped as an X500RelativeDistinguishedName, and the default reversed=true puts the
            // last-encoded one first.
            var dizi = new System.Formats.Asn1.AsnReader(ad.RawData, System.Formats.Asn1.AsnEncodingRules.DER).ReadSequence();
            var rdnler = new List<X500RelativeDistinguishedName>();
            while (dizi.HasData) rdnler.Add(new X500RelativeDistinguishedName(dizi.ReadEncodedValue().ToArray()));
            if (reversed) rdnler.Reverse();
            return rdnler;
        }
    }
}
