using System.Text.Json;

namespace LanvoTec.Data.Common.Json
{
    public interface IJsonSerializer
    {
        T Deserialize<T>(string json);
    }

    /// <summary>
    /// Reads JSON with web defaults: property names match case-insensitively.
    /// </summary>
    public class DefaultJsonSerializer : IJsonSerializer
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

        public T Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, Options)!;
        }
    }
}
