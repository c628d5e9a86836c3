/*
 * Signs a sample journal with an RSA test signer, or an EC one in the second case, and checks that
 * ImzaDogrulayici accepts the result. It must then reject the journal after an amount changes, and
 * also reject a re-signed copy whose whole-document reference was removed.
 */
using System.Security.Cryptography;
using System.Xml;
using TaltaVik.Defter;
using TaltaVik.Dogrulama;
using TaltaVik.Imza;

namespace TaltaVik.Tests;

public class ImzaTestleri
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Imzali_defter_dogrulanir_tutari_degisince_reddedilir(bool ec)
    {
        using var imzaci = new TestImzaci(ec);
        var imzali = await new XadesImzalayici(imzaci, null).Imzala(DefterSablonu.Defter(OrnekDefter.Yevmiye(), DefterTuru.Y));

        var sonuc = ImzaDogrulayici.Dogrula(imzali);
        Assert.True(sonuc.Gecerli, string.Join("; ", sonuc.Hatalar));

        var degisik = ImzaDogrulayici.Dogrula(imzali.Replace(">1500.00<", ">1600.00<"));
        Assert.False(degisik.Gecerli);
        Assert.Contains(degisik.Hatalar, h => h.Contains("Belge özeti tutmuyor"));

        // SignedInfo'da yalnız özellik referansı kalırsa defter içeriği imzalanmamış olur: imza geçersizdir.
        var belge = XadesImzalayici.Yukle(imzali);
        var si = (XmlElement)belge.GetElementsByTagName("SignedInfo", XadesImzalayici.DsNs)[0]!;
        // The URI="" reference is removed and SignedInfo is re-signed with the same key over its
        // C14N bytes with SHA-256. The signature value therefore stays valid, and only the missing
        // coverage can be reported.
        si.RemoveChild(si.ChildNodes.OfType<XmlElement>().Single(r => r.LocalName == "Reference" && r.GetAttribute("URI") == ""));
        using var sha = SHA256.Create();
        belge.GetElementsByTagName("SignatureValue", XadesImzalayici.DsNs)[0]!.InnerText =
            Convert.ToBase64String(imzaci.OzetImzala(sha.ComputeHash(C14n.Eleman(si, false)), HashAlgorithmName.SHA256));
        var kismi = ImzaDogrulayici.Dogrula(belge.OuterXml.Replace(">1500.00<", ">1600.00<"));
        Assert.Equal(["İmza belgenin tamamını kapsamıyor (URI=\"\" referansı yok)."], kismi.Hatalar);
    }
}
