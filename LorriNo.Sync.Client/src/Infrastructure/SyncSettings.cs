/*
 * JSON configuration source whose provider persists Set calls: each change updates the in-memory
 * value and then rewrites the backing JSON file.
 */
using LorriNo.Sync.Client.Services.LiveLink;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.FileProviders.Physical;
using Newtonsoft.Json;

namespace LorriNo.Sync.Client.Infrastructure;

public class WritableJsonConfigurationProvider : JsonConfigurationProvider
{
    public WritableJsonConfigurationProvider(JsonConfigurationSource source) : base(source)
    {
    }

    public override void Set(string key, string value)
    {
        base.Set(key, value);

        // Re-reads the physical file, sets the key as a top-level property and writes the whole
        // file back indented.
        var filePath = Source.FileProvider.GetFileInfo(Source.Path).PhysicalPath;

        string json = System.IO.File.ReadAllText(filePath);
        dynamic jsonObj = JsonConvert.DeserializeObject(json)!;

        jsonObj![key] = value;

        string output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
        System.IO.File.WriteAllText(filePath, output);
    }
}

public class WritableJsonConfigurationSource : JsonConfigurationSource
{
    public override Microsoft.Extensions.Configuration.IConfigurationProvider Build(Microsoft.Extensions.Configuration.IConfigurationBuilder builder)
    {
        // Fills in a default file provider and related settings before the provider is built; Set
        // depends on Source.FileProvider.
        EnsureDefaults(builder);
        return new WritableJsonConfigurationProvider(this);
    }
}
