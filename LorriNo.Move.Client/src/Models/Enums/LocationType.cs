/*
 * Local or Windows-share location kind, serialized through LocationTypeEnumConverter.
 */
using System.Text.Json.Serialization;

namespace LorriNo.Move.Client.Models.Enums
{
    [JsonConverter(typeof(LocationTypeEnumConverter))]
    public enum LocationType
    {
        Local = 0,
        WindowsShare = 1
    }
}
