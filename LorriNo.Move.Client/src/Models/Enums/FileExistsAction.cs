/*
 * Action on a file name clash, serialized through FileExistsActionEnumConverter.
 */
using System.Text.Json.Serialization;

namespace LorriNo.Move.Client.Models.Enums
{
    [JsonConverter(typeof(FileExistsActionEnumConverter))]
    public enum FileExistsAction
    {
        Rename = 0,
        Overwrite = 1
    }
}
