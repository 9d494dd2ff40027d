/*
 * Reads a ReconnectMode from a JSON number, boolean or string, falls back to SameGroup for
 * anything else, and always writes the mode back as its integer value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nortavia.Core;
public sealed class ReconnectPreferenceConverter : JsonConverter<ReconnectMode>
{
    public override ReconnectMode Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        // The integer is cast as it is, without checking that it names a defined mode.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var number))
            return (ReconnectMode)number;
        if (reader.TokenType == JsonTokenType.False) return ReconnectMode.Off;
        if (reader.TokenType == JsonTokenType.True) return ReconnectMode.SameGroup;
        if (reader.TokenType == JsonTokenType.String)
        {
            var value = reader.GetString()?.Trim();
            // Matches mode names ignoring case; Enum.TryParse also takes numeric text such as "2".
            if (Enum.TryParse<ReconnectMode>(value, true, out var exact)) return exact;
            // Known aliases map to Off or LowestLatency; any other string, or a null string, means
            // SameGroup.
            return value?.ToLowerInvariant() switch
            {
                "none" or "false" or "fixed" or "disabled" => ReconnectMode.Off,
                "lowest_latency" => ReconnectMode.LowestLatency,
                _ => ReconnectMode.SameGroup
            };
        }
        // Skip moves past the whole value, such as null, an object or an array, so the reader
        // stays positioned for the next token.
        reader.Skip();
        return ReconnectMode.SameGroup;
    }
    public override void Write(Utf8JsonWriter writer, ReconnectMode value, JsonSerializerOptions options) => writer.WriteNumberValue((int) value);
}
