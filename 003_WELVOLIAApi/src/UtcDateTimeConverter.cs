using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVOLIA.Api;

/// <summary>
/// Tarihler UTC'de tutulur. JSON'da gelen bir tarih UTC'ye çevrilerek okunur,
/// yazılan her tarih UTC olarak işaretlenir; böylece bir alanı UTC sanan kod
/// hatalı davranmaz.
/// </summary>
public sealed class UtcDateTimeConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// ToUniversalTime treats an unspecified-kind value as local time before converting.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetDateTime().ToUniversalTime();

    /// <summary>
    /// A Local value is converted to UTC; any other kind is only relabelled as UTC.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
