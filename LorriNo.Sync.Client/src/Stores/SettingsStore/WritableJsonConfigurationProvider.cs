/*
 * Extends the JSON configuration provider so that setting a key also updates the backing file. Set
 * first changes the in-memory value, then reads the physical file. It assigns the value to a
 * top-level property named exactly as the key and writes the whole document back, indented.
 */
using Microsoft.Extensions.Configuration.Json;
using Newtonsoft.Json;
using System.IO;

namespace LorriNo.Sync.Client.Stores.SettingsStore
{
    /// <summary>
    /// Avoid problems with environment var when serializing - see https://github.com/aspnet/Configuration/issues/274#issuecomment-423298778
    /// </summary>
    /// <seealso cref="Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider" />
    internal class WritableJsonConfigurationProvider : JsonConfigurationProvider
    {
        public WritableJsonConfigurationProvider(JsonConfigurationSource source) : base(source) { }

        public override void Set(string key, string value)
        {
            base.Set(key, value);

            var physicalPath = Source.FileProvider.GetFileInfo(Source.Path).PhysicalPath;

            var json = File.ReadAllText(physicalPath);
            dynamic jsonObj = JsonConvert.DeserializeObject(json)!;

            jsonObj[key] = value;

            var output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);

            File.WriteAllText(physicalPath, output);
        }
    }
}
