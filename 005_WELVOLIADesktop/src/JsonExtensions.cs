/*
 * Reads fields from server JSON trees without throwing on absent data. Every accessor goes through
 * At, which yields a value only for a present, non-null property of an object; otherwise the
 * caller gets its fallback, zero, null or an empty sequence. Date reads the first ten characters
 * as yyyy-MM-dd and returns null instead of throwing on bad input. Time treats the timestamp as
 * UTC and shifts it by Fmt.Istanbul to Turkey time.
 */
using System.Globalization;
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// Sunucu yanıtlarını okumak için; eksik ya da null alanlarda varsayılan değer döner.
public static class JsonExtensions
{
    /// <summary>
    /// A non-object receiver, such as an array or a default element, returns null here, so every
    /// helper falls back.
    /// </summary>
    static JsonElement? At(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind != JsonValueKind.Undefined && v.ValueKind != JsonValueKind.Null ? v : null;

    /// <summary>
    /// Non-string values come back as their JSON text rather than the fallback; for example, the
    /// number 12 becomes "12".
    /// </summary>
    public static string Str(this JsonElement e, string name, string fallback = "") =>
        e.At(name) is { } v ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : v.ToString() : fallback;

    public static string? StrOrNull(this JsonElement e, string name) =>
        e.At(name) is { } v ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString() : null;

    /// <summary>
    /// Fractional numbers are rounded with the to-even default, so 2.5 gives 2 and 3.7 gives 4. A
    /// string holding digits gives the fallback.
    /// </summary>
    public static int Int(this JsonElement e, string name, int fallback = 0) =>
        e.At(name) is { ValueKind: JsonValueKind.Number } v ? (int)Math.Round(v.GetDouble()) : fallback;

    public static int? IntOrNull(this JsonElement e, string name) =>
        e.At(name) is { ValueKind: JsonValueKind.Number } v ? (int)Math.Round(v.GetDouble()) : null;

    public static long Long(this JsonElement e, string name) =>
        e.At(name) is { ValueKind: JsonValueKind.Number } v ? v.GetInt64() : 0L;

    public static double Num(this JsonElement e, string name, double fallback = 0) =>
        e.At(name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : fallback;

    public static double? NumOrNull(this JsonElement e, string name) =>
        e.At(name) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;

    /// Para tutarı için tam hane gerekir; `double` burada ikili-yuvarlama sapması doğururdu.
    public static decimal Dec(this JsonElement e, string name) =>
        e.At(name) is { ValueKind: JsonValueKind.Number } v ? v.GetDecimal() : 0m;

    /// <summary>
    /// Only a literal JSON true counts; the string "true" or the number 1 gives false.
    /// </summary>
    public static bool Bool(this JsonElement e, string name) =>
        e.At(name) is { } v && v.ValueKind == JsonValueKind.True;

    public static JsonElement? Obj(this JsonElement e, string name) =>
        e.At(name) is { ValueKind: JsonValueKind.Object } v ? v : null;

    /// <summary>
    /// Returns an empty sequence for missing or non-array values, so callers can loop without
    /// checks.
    /// </summary>
    public static IEnumerable<JsonElement> List(this JsonElement e, string name) =>
        e.At(name) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray() : [];

    public static IEnumerable<JsonElement> Items(this JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];

    /// Saatsiz tarih: "yyyy-MM-dd".
    public static DateOnly? Date(this JsonElement e, string name) =>
        e.StrOrNull(name) is { Length: >= 10 } s
        && DateOnly.TryParseExact(s[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// Sunucu damgaları UTC gönderiyor — Türkiye saatiyle göster.
    public static DateTime? Time(this JsonElement e, string name) =>
        e.StrOrNull(name) is { } s
        && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)
            ? t + Fmt.Istanbul : null;
}
