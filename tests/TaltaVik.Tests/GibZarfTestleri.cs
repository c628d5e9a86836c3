/*
 * Checks that GibIstemci.Zarf builds a WS-Security envelope whose signature verifies with the
 * certificate carried in its BinarySecurityToken. It also checks that verification fails once the
 * body text changes.
 */
using System.Security.Cryptography.Xml;
using System.Xml;
using TaltaVik.Defter;
using TaltaVik.Gib;

namespace TaltaVik.Tests;

public class GibZarfTestleri
{
    /// <summary>
    /// Matches an Id attribute in any namespace, such as wsu:Id, which SignedXml's default lookup
    /// of unprefixed Id, id and ID does not find.
    /// </summary>
    private sealed class WsuImzasi(XmlDocument d) : SignedXml(d)
    {
        public override XmlElement? GetIdElement(XmlDocument? belge, string kimlik) =>
            belge?.SelectSingleNode("//*[@*[local-name()='Id' and .='" + kimlik + "']]") as XmlElement;
    }

    private static bool Dogrula(string metin)
    {
        var d = new XmlDocument { PreserveWhitespace = true };
        d.LoadXml(metin);
        var imza = new WsuImzasi(d);
        imza.LoadXml((XmlElement)d.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
        var sertifika = new System.Security.Cryptography.X509Certificates.X509Certificate2(
            Convert.FromBase64String(d.GetElementsByTagName("BinarySecurityToken", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")[0]!.InnerText));
        // Passing true checks only the signature against the certificate's key, without validating
        // the certificate chain.
        return imza.CheckSignature(sertifika, true);
    }

    [Fact]
    public void WsSecurity_zarfi_govde_ve_zaman_damgasini_imzalar()
    {
        using var imzaci = new TestImzaci();
        var zarf = new GibIstemci(imzaci).Zarf("getBatchStatus", e =>
            e.AppendChild(e.OwnerDocument.CreateElement("paketID")).InnerText = "1234567890-202601-YB-000001").OuterXml;

        Assert.True(Dogrula(zarf));
        // Changing the paketID inside the body must break the signature.
        Assert.False(Dogrula(zarf.Replace("202601-YB", "202602-YB")));
    }
}
