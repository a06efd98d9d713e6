/*
 * Reads and writes FileExistsAction as its name in JSON. Reading ignores case and also accepts
 * numeric text, as Enum.TryParse does. A null or unknown string logs a warning and yields
 * Overwrite, while a non-string token makes GetString throw.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using Serilog;

namespace LorriNo.Move.Client.Models.Enums;

internal class FileExistsActionEnumConverter : JsonConverter<FileExistsAction>
{
    public override FileExistsAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string value = reader.GetString();
        if (Enum.TryParse(value, true, out FileExistsAction locationType))
        {
            return locationType;
        }
        Log.Warning("Failed to parse FileExistsAction enum setting the FileExistsAction to Overwrite");

        return FileExistsAction.Overwrite;
    }

    public override void Write(Utf8JsonWriter writer, FileExistsAction value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
