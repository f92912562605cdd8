using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MusicManager.Infrastructure.Artwork.CoverArtArchive.Converters;

/// <summary>
/// Liest einen JSON-String oder eine JSON-Zahl als String; CoverArtArchive sendet Bild-IDs als
/// Zahlen.
/// </summary>
internal sealed class FlexibleStringJsonConverter : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            // Large ids still fit into a long; other numbers keep their decimal form.
            JsonTokenType.Number => reader.TryGetInt64(out var number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : reader.GetDecimal().ToString(CultureInfo.InvariantCulture),
            _ => throw new JsonException($"Unerwarteter JSON-Token '{reader.TokenType}' für einen String-Wert.")
        };
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value);
    }
}
