/*
 * Serializes LocationType as its name and parses it back case-insensitively, accepting numeric
 * text too because Enum.TryParse allows it. Unparseable text, including a JSON null, is logged and
 * read as LocationType.Local instead of failing deserialization.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using Serilog;

namespace LorriNo.Move.Client.Models.Enums;

internal class LocationTypeEnumConverter : JsonConverter<LocationType>
{
    public override LocationType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string value = reader.GetString();
        if (Enum.TryParse(value, true, out LocationType locationType))
        {
            return locationType;
        }
        Log.Warning("Failed to parse LocationType enum, setting the LocationType to Local");
        return LocationType.Local;
    }

    public override void Write(Utf8JsonWriter writer, LocationType value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
