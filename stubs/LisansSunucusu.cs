/*
 * TaltaVik lisans sunucusu (/api/v1/aktivasyon, /yenileme, /mukellef, /telemetri) yerine geçer.
 * Her isteği HTTP 403 ve ApiHatasi biçiminde ({"kod": …, "mesaj": …}) bir gövdeyle geri çevirir:
 * bu taklit hiçbir lisans vermez, imzalamaz, yenilemez.
 */
using System.Text.Json;

namespace TaltaVik.Stubs;

public static class LisansSunucusu
{
    public static async Task Reddet(HttpContext ctx)
    {
        var yol = ctx.Request.Path.Value ?? "";
        var (kod, mesaj) = yol.TrimEnd('/').Split('/').Last().ToLowerInvariant() switch
        {
            "aktivasyon" => ("AKTIVASYON_REDDEDILDI", "Bu test sunucusu lisans etkinleştirmez."),
            "yenileme" => ("YENILEME_REDDEDILDI", "Bu test sunucusu lisans yenilemez."),
            "mukellef" => ("MUKELLEF_REDDEDILDI", "Bu test sunucusu mükellef kotası vermez."),
            "telemetri" => ("TELEMETRI_REDDEDILDI", "Bu test sunucusu telemetri kabul etmez."),
            _ => ("BILINMEYEN_ISTEK", "Bu test sunucusu lisans isteklerini geri çevirir."),
        };
        Log.Yaz("lisans", $"{ctx.Request.Method} {yol} → 403 {kod}");
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(new { kod, mesaj }, GarbebexVeri.Secenek));
    }
}
