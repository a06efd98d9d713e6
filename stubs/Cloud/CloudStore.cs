// Stands in for the LanvoTec cloud's records: the installations, activation codes, per-service
// configurations and service endpoints of the data file, the client tokens it issued, and a store
// folder that keeps what the installations send, as files a user can read.
using System.Collections.Concurrent;
using System.Text.Json;

namespace Cloud;

public class CloudInstallation
{
    public Guid InstallationId { get; set; }
    public string Name { get; set; } = "";
    public Guid Username { get; set; }
    public string? Password { get; set; }
    public string? ActivationCode { get; set; }
}

public class CloudData
{
    public List<CloudInstallation> Installations { get; set; } = new();
    public Dictionary<string, JsonElement> Configurations { get; set; } = new();
    public Dictionary<string, string> ServiceEndpoints { get; set; } = new();
}

public class CloudStore
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public required CloudData Data { get; init; }
    public required string Folder { get; init; }
    public ConcurrentDictionary<string, CloudInstallation> Tokens { get; } = new();

    /// <summary>
    /// Passwords given at activation are kept in the store folder (activations.json), so a
    /// restart keeps them.
    /// </summary>
    public static CloudStore Load(IConfiguration configuration)
    {
        var data = JsonSerializer.Deserialize<CloudData>(File.ReadAllText(configuration["DataFile"]!), Json)!;
        var store = new CloudStore { Data = data, Folder = Path.GetFullPath(configuration["StoreFolder"]!) };
        var activations = Path.Combine(store.Folder, "activations.json");
        if (File.Exists(activations))
        {
            var passwords = JsonSerializer.Deserialize<Dictionary<Guid, string>>(File.ReadAllText(activations))!;
            foreach (var installation in data.Installations.Where(i => passwords.ContainsKey(i.InstallationId)))
            {
                installation.Password = passwords[installation.InstallationId];
            }
        }

        return store;
    }

    public void SaveActivations()
    {
        var passwords = Data.Installations.Where(i => i.Password != null).ToDictionary(i => i.InstallationId, i => i.Password);
        Write("activations.json", JsonSerializer.Serialize(passwords, Json));
    }

    public string Issue(CloudInstallation installation)
    {
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = installation;
        return token;
    }

    public CloudInstallation? FindByToken(string? authorization)
    {
        var token = authorization?.StartsWith("Bearer ") == true ? authorization["Bearer ".Length..] : authorization;
        return token != null && Tokens.TryGetValue(token, out var installation) ? installation : null;
    }

    public void Write(string path, string text, bool append = false)
    {
        var file = Path.Combine(Folder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        if (append)
        {
            File.AppendAllText(file, text);
        }
        else
        {
            File.WriteAllText(file, text);
        }
    }
}
