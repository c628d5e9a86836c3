/*
 * One serializer configuration shared by the settings and profile reading and writing.
 */
namespace TaltaVik.Core;

public static class Json
{
    public static readonly System.Text.Json.JsonSerializerOptions Secenek = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true, // json dosyalarinda buyuk/kucuk harf farki hatayi buyultmesin
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,

        // Varsayilan JavaScriptEncoder Turkce karakterleri de kacirir ("\u00fczet"); \uXXXX olarak okunaksiz kalir, tum dosyalara yazilan ayarlarda.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
