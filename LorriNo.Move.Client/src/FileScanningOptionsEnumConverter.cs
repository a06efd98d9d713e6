/*
 * Reads FileScanningOptions from JSON written either as a name or as a number, and writes it back
 * as its name.
 */
using LorriNo.FileHash;
using LorriNo.Move.Client.Services.Scanning;
using Serilog;
using System.Text.Json;
using System.Text.Json.Serialization;

internal class FileScanningOptionsEnumConverter : JsonConverter<FileScanningOptions>
{
    public override FileScanningOptions Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var value = reader.GetString();
            // Matching ignores case, so "none" reads as None; a name that matches nothing falls
            // through to the warning below.
            if (Enum.TryParse<FileScanningOptions>(value, true, out var result))
            {
                return result;
            }
        }
        else if (reader.TokenType == JsonTokenType.Number)
        {
            var value = reader.GetInt32();
            return (FileScanningOptions)value;
        }
        // Null, boolean and any other token kinds also end here and yield None.
        Log.Warning("Failed to parse LocationType enum, setting the LocationType to Local");
        return FileScanningOptions.None;
    }

    public override void Write(Utf8JsonWriter writer, FileScanningOptions value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
