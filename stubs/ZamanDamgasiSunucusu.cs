/*
 * Garbebex'nın zaman damgası vekili (GarbebexProxyServlet) ile ayrı bir RFC 3161 zaman damgası
 * sunucusu yerine geçer. application/timestamp-query isteğindeki özet üzerine, açılışta bellekte
 * üretilen anahtar ve sertifikayla imzalı bir zaman damgası jetonu (BouncyCastle) döndürür. Vekil
 * yolu, X-TOKEN başlığında (base64) açık bir Garbebex oturumu ister; varsa X-TIMESTAMP-DIGEST'in
 * istekteki özetle aynı olduğunu denetler.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using BcSertifika = Org.BouncyCastle.X509.X509Certificate;

namespace TaltaVik.Stubs;

public sealed class ZamanDamgasiSunucusu
{
    /// <summary>Taklidin zaman damgası politikası (özel bir OID).</summary>
    private const string Politika = "1.3.6.1.4.1.55555.1.1";

    private readonly Func<string, bool> _oturumAcik;
    private readonly TimeStampResponseGenerator _uretici;
    private long _seriNo = DateTime.UtcNow.Ticks;

    public X509Certificate2 Sertifika { get; }

    public ZamanDamgasiSunucusu(Func<string, bool> oturumAcik)
    {
        _oturumAcik = oturumAcik;
        using var rsa = RSA.Create(2048);
        var istek = new CertificateRequest("CN=TaltaVik Zaman Damgasi Taklidi, O=TaltaVik Test, C=TR", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        // RFC 3161: TSA sertifikasında yalnız id-kp-timeStamping, kritik olarak.
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
        istek.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(istek.PublicKey, false));
        // The key pair and self-signed certificate exist only for the life of this object, so a
        // token it issues can be checked only against this Sertifika, unlike a public RFC 3161
        // service, which signs with a CA-issued certificate that outlives one process.
        Sertifika = istek.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));

        var bcSertifika = new X509CertificateParser().ReadCertificate(Sertifika.RawData);
        var anahtar = DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private;
        var jeton = new TimeStampTokenGenerator(anahtar, bcSertifika, TspAlgorithms.Sha256, Politika);
        jeton.SetCertificates(CollectionUtilities.CreateStore(new List<BcSertifika> { bcSertifika }));
        jeton.SetAccuracySeconds(1);
        _uretici = new TimeStampResponseGenerator(jeton,
            new List<string> { TspAlgorithms.Sha256, TspAlgorithms.Sha384, TspAlgorithms.Sha512, TspAlgorithms.Sha1 });
    }

    /// <param name="oturumGerekli">true: Garbebex vekili (X-TOKEN zorunlu); false: açık zaman damgası sunucusu.</param>
    public async Task Isle(HttpContext ctx, bool oturumGerekli)
    {
        var kaynak = oturumGerekli ? "zaman damgası vekili" : "zaman damgası";
        if (!HttpMethods.IsPost(ctx.Request.Method))
        {
            await Ret(ctx, kaynak, 405, "Zaman damgası isteği POST ile (application/timestamp-query) gönderilir.");
            return;
        }
        if (oturumGerekli)
        {
            string? token = null;
            try { token = Encoding.UTF8.GetString(Convert.FromBase64String(ctx.Request.Headers["X-TOKEN"].ToString())); } catch { }
            if (string.IsNullOrEmpty(token) || !_oturumAcik(token))
            {
                await Ret(ctx, kaynak, 403, "X-TOKEN geçersiz: zaman damgası için açık bir Garbebex oturumu gerekli.");
                return;
            }
        }
        var tur = ctx.Request.ContentType ?? "";
        if (!tur.StartsWith("application/timestamp-query", StringComparison.OrdinalIgnoreCase))
        {
            await Ret(ctx, kaynak, 415, "İçerik türü application/timestamp-query olmalı.");
            return;
        }
        using var bellek = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(bellek);
        TimeStampRequest istek;
        try { istek = new TimeStampRequest(bellek.ToArray()); }
        catch (Exception e) { await Ret(ctx, kaynak, 400, "Zaman damgası isteği çözülemedi: " + e.Message); return; }

        var ozetBasligi = ctx.Request.Headers["X-TIMESTAMP-DIGEST"].ToString();
        if (ozetBasligi.Length > 0 && ozetBasligi != Convert.ToBase64String(istek.GetMessageImprintDigest()))
        {
            await Ret(ctx, kaynak, 400, "X-TIMESTAMP-DIGEST istekteki özetle aynı değil.");
            return;
        }

        byte[] yanit;
        string durum;
        lock (_uretici)
        {
            var r = _uretici.Generate(istek, Org.BouncyCastle.Math.BigInteger.ValueOf(++_seriNo), DateTime.UtcNow);
            yanit = r.GetEncoded();
            durum = r.Status == 0 ? "verildi" : "reddedildi: " + r.GetStatusString();
        }
        Log.Yaz(kaynak, $"{istek.MessageImprintAlgOid} özet {Convert.ToHexString(istek.GetMessageImprintDigest())[..16]}… → {durum}");
        ctx.Response.ContentType = "application/timestamp-reply";
        await ctx.Response.Body.WriteAsync(yanit);
    }

    private static async Task Ret(HttpContext ctx, string kaynak, int kod, string metin)
    {
        Log.Yaz(kaynak, $"HTTP {kod}: {metin}");
        ctx.Response.StatusCode = kod;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        await ctx.Response.WriteAsync(metin);
    }
}
