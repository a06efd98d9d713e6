/*
 * Models the protection configuration served by the server and loads it over HTTP, falling back to
 * a locally saved JSON copy when the request fails. The nested filter and forwarding types
 * override equality to compare values, with list contents compared regardless of order. As a
 * result, two loaded UnboundConfig objects can be compared with == to tell whether anything
 * changed. The comparers give Except equality and hashing that match those Equals overrides. The
 * raw JSON text is kept alongside the parsed object and returned by ToString. Two further helpers
 * return the installation-id and private-key response bodies as plain text.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;

public class UnboundConfig
{
    /// <summary>
    /// The exact text this object was parsed from, whether it came from the server or the fallback
    /// file; ToString returns it.
    /// </summary>
    private string originalJson;
    public DNSFilter DnsFilter { get; set; }
    public DNSForwarding DnsForwarding { get; set; }

    public static UnboundConfig Get(string uri, ILogger logger)
    {
        // The request goes to "{uri}/config/service/GarratoProtect"; gzip and deflate responses
        // are decompressed transparently.
        var request = (HttpWebRequest)WebRequest.Create($"{uri}/config/service/GarratoProtect");

        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

        string json;

        try
        {
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        json = reader.ReadToEnd();
                    }
                }
            }
        }
        catch (WebException ex)
        {
            // Relative path, resolved against the working directory that Program sets to the
            // content root.
            var configFile = "Server/activeConfiguration.json";
            logger.LogInformation(ex.ToString());
            
            if (File.Exists(configFile))
            {
                logger.LogInformation(
                    "Unable to get configuration, falling back to previously known good configuration.");
                try
                {
                    json = File.ReadAllText(configFile);
                }
                catch (Exception e)
                {
                    logger.LogError(e.ToString());
                    logger.LogInformation("Unable to read configuration from file");
                    // If the fallback file exists but cannot be read, the original WebException is
                    // thrown rather than the file error.
                    throw ex;
                }
            }
            else
            {
                // With no fallback file, the WebException propagates unchanged; other exception
                // types from the request are not caught here at all.
                throw;
            }
        }

        // Null options mean default System.Text.Json settings, which match property names
        // case-sensitively. JSON keys must therefore read exactly DnsFilter, DnsForwarding, tier,
        // blacklist and so on.
        var config = JsonSerializer.Deserialize<UnboundConfig>(json, (JsonSerializerOptions) null);
        config.originalJson = json;

        return config;
    }
    
    /// <summary>
    /// A null lhs gives true only when rhs is also null; otherwise the comparison goes to Equals.
    /// So null == null is true and null == config is false.
    /// </summary>
    public static bool operator ==(UnboundConfig lhs, UnboundConfig rhs)
    {
        return lhs?.Equals(rhs) ?? rhs is null;
    }

    public static bool operator !=(UnboundConfig lhs, UnboundConfig rhs) 
    {
        return !(lhs == rhs);
    }

    public override bool Equals(object? obj)
    {
        var rhs = obj as UnboundConfig;

        // Compares the two sections through their own == operators, so the result rests on the
        // nested value comparisons below rather than on references.
        return rhs?.DnsFilter == DnsFilter && rhs?.DnsForwarding == DnsForwarding;
    }

    /// <summary>
    /// Returns the raw response body without parsing it; network errors propagate to the caller.
    /// </summary>
    public static string InstallationId(string uri)
    {
        var request = (HttpWebRequest)WebRequest.Create($"{uri}/InstallationInfo/installationId");

        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

        using (var response = (HttpWebResponse)request.GetResponse())
        {
            using (var stream = response.GetResponseStream())
            {
                using (var reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();

                    return json;
                }
            }
        }
    }
    
    /// <summary>
    /// Same pattern as InstallationId, for the private key endpoint; the body is returned as text.
    /// </summary>
    public static string PrivateKey(string uri)
    {
        var request = (HttpWebRequest)WebRequest.Create($"{uri}/InstallationInfo/privatekey");

        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

        using (var response = (HttpWebResponse)request.GetResponse())
        {
            using (var stream = response.GetResponseStream())
            {
                using (var reader = new StreamReader(stream))
                {
                    var json = reader.ReadToEnd();

                    return json;
                }
            }
        }
    }

    public override string ToString()
    {
        return originalJson;
    }
}

/// <summary>
/// Metadata shared by the filter and forwarding sections; Equals requires all five fields to match.
/// </summary>
public class ConfigBase
{
    public string id { get; set; }
    public string owner { get; set; }
    public DateTime createdUtc { get; set; }
    public DateTime updatedUtc { get; set; }
    public string description { get; set; }
    
    public override bool Equals(object obj)
    {
        var rhs = obj as ConfigBase;
        if (rhs == null)
        {
            return false;
        }

        // DateTime equality compares ticks only, so two timestamps with the same value but a
        // different Kind count as equal.
        return rhs.id == id && rhs.owner == owner && rhs.createdUtc == createdUtc && rhs.updatedUtc == updatedUtc && rhs.description == description;
    }
}

public class ServerDefinition
{
    public string primaryIP { get; set; }
    public string? secondaryIP { get; set; }
    
    public static bool operator ==(ServerDefinition lhs, ServerDefinition rhs)
    {
        return lhs?.Equals(rhs) ?? rhs is null;
    }

    public static bool operator !=(ServerDefinition lhs, ServerDefinition rhs) 
    {
        return !(lhs == rhs);
    }

    public override bool Equals(object? obj)
    {
        var rhs = obj as ServerDefinition;
        if (rhs is null)
        {
            return false;
        }

        // secondaryIP is optional; two definitions that both lack it compare equal.
        return rhs.primaryIP == primaryIP && rhs.secondaryIP == secondaryIP;
    }
}

public class DNSFilter : ConfigBase
{
    public Tier tier { get; set; }

    public ListItem[] blacklist { get; set; }

    public ListItem[] whitelist { get; set; }

    public ServerDefinition? whitelistServer { get; set; }
    public ServerDefinition? blacklistServer { get; set; }
    
    public static bool operator ==(DNSFilter lhs, DNSFilter rhs)
    {
        return lhs?.Equals(rhs) ?? rhs is null;
    }

    public static bool operator !=(DNSFilter lhs, DNSFilter rhs) 
    {
        return !(lhs == rhs);
    }

    public override bool Equals(object? obj)
    {
        var rhs = obj as DNSFilter;
        if (rhs is null)
        {
            return false;
        }
        
        // Except yields the rhs items missing from this list, so an empty result plus equal
        // lengths means the same items in any order. For example, rhs [a,b] against [b,a] is
        // equal, but rhs [a,c] against [a,b] is not, because c remains. Server definitions compare
        // through their null-aware operators, and the metadata through ConfigBase.
        return rhs.tier == tier && !rhs.blacklist.Except(blacklist, new ListItemComparer()).Any() 
               && rhs.blacklist.Count() == blacklist.Count() 
               && !rhs.whitelist.Except(whitelist, new ListItemComparer()).Any() 
               && rhs.whitelist.Count() == whitelist.Count()
               && rhs.whitelistServer == whitelistServer
               && rhs.blacklistServer == blacklistServer
               && base.Equals(rhs);
    }
}


public class DNSForwarding : ConfigBase
{
    public Override[]? overrides { get; set; }
    
    public Redirect[]? redirects { get; set; }
    
    public static bool operator ==(DNSForwarding lhs, DNSForwarding rhs)
    {
        return lhs?.Equals(rhs) ?? rhs is null;
    }

    public static bool operator !=(DNSForwarding lhs, DNSForwarding rhs) 
    {
        return !(lhs == rhs);
    }

    public override bool Equals(object? obj)
    {
        var rhs = obj as DNSForwarding;
        if (rhs is null)
        {
            return false;
        }

        // Null arrays on either side are replaced by empty ones before comparing, so null and
        // empty count as equal. Both objects keep the empty arrays afterwards.
        DNSForwarding? lhs = rhs;
        if (lhs.overrides is null)
        {
            lhs.overrides = new Override[0];
        }
        if (overrides is null)
        {
            overrides = new Override[0];
        }

        lhs = rhs;
        if (lhs.redirects is null)
        {
            lhs.redirects = new Redirect[0];
        }
        if (redirects is null)
        {
            redirects = new Redirect[0];
        }
        
        // Same order-independent list comparison as in DNSFilter, applied to overrides and
        // redirects.
        return !rhs.overrides.Except(overrides, new OverrideComparer()).Any() 
               && rhs.overrides.Count() == overrides.Count() 
               && !rhs.redirects.Except(redirects, new RedirectComparer()).Any() 
               && rhs.redirects.Count() == redirects.Count()
               && base.Equals(rhs);
    }
}

/// <summary>
/// Supplies equality for Except over overrides; Equals defers to Override.Equals after the
/// reference and null checks.
/// </summary>
public class OverrideComparer : IEqualityComparer<Override>
{
    public bool Equals(Override? x, Override? y)
    {
        if (ReferenceEquals(x, y)) return true;
        
        if (x is null || y is null)
            return false;

        if (x.Equals(y))
        {
            return true;
        }
        return false;
    }

    public int GetHashCode(Override obj)
    {
        // Equal overrides have equal dnsRecord and ARecord fields, so they hash alike, which
        // Except relies on; a null field contributes 0.
        return (obj?.aRecord?.GetHashCode() ?? 0) ^ (obj?.dnsRecord?.GetHashCode() ?? 0);
    }
}

public class ListItemComparer : IEqualityComparer<ListItem>
{
    public bool Equals(ListItem? x, ListItem? y)
    {
        if (ReferenceEquals(x, y)) return true;
        
        if (x is null || y is null)
            return false;

        if (x.Equals(y))
        {
            return true;
        }
        return false;
    }

    public int GetHashCode(ListItem obj)
    {
        // Hashes the uri only, matching ListItem.Equals.
        return (obj?.uri?.GetHashCode() ?? 0);
    }
}

public class RedirectComparer : IEqualityComparer<Redirect>
{
    public bool Equals(Redirect? x, Redirect? y)
    {
        if (ReferenceEquals(x, y)) return true;
        
        if (x is null || y is null)
            return false;

        if (x.Equals(y))
        {
            return true;
        }
        return false;
    }

    public int GetHashCode(Redirect obj)
    {
        // An XOR of three fields: swapping primary and secondary gives the same hash. That only
        // causes a collision, since Equals still tells the two apart.
        return (obj?.domain?.GetHashCode() ?? 0) ^ (obj?.primary?.GetHashCode() ?? 0) ^ (obj?.secondary?.GetHashCode() ?? 0);
    }
}

public class Tier
{
    public string id{ get; set; }
    public string description{ get; set; }
    public string primaryIP{ get; set; }
    public string? secondaryIP{ get; set; }
    public string? legacyKey { get; set; }

    public static bool operator ==(Tier lhs, Tier rhs)
    {
        return lhs?.Equals(rhs) ?? rhs is null;
    }

    public static bool operator !=(Tier lhs, Tier rhs) 
    {
        return !(lhs == rhs);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not Tier rhs)
        {
            return false;
        }

        // All five fields must match; the optional secondaryIP and legacyKey count as equal when
        // both are null.
        return rhs.id == id && rhs.description == description && rhs.primaryIP == primaryIP && rhs.secondaryIP == secondaryIP && rhs.legacyKey == legacyKey;
    }
}

public class ListItem
{
    public string uri{ get; set; }

    public static bool operator ==(ListItem lhs, ListItem rhs)
    {
        return lhs?.Equals(rhs) ?? rhs is null;
    }

    public static bool operator !=(ListItem lhs, ListItem rhs) 
    {
        return !(lhs == rhs);
    }

    public override bool Equals(object? obj)
    {
        if (obj is not ListItem rhs)
        {
            return false;
        }

        // A list entry's identity is its uri alone.
        return rhs.uri == uri;
    }
    
    public override int GetHashCode()
    {
        return HashCode.Combine(uri);
    }
}

public class Override
{
    public string?       dnsRecord { get; set; }

    public ARecord? aRecord{ get; set; }
    
    public override bool Equals(object? obj)
    {
        if (obj is not Override rhs)
        {
            return false;
        }

        // The static object.Equals treats two null aRecords as equal and otherwise calls
        // ARecord.Equals.
        return rhs != null && (this.dnsRecord == rhs.dnsRecord && Equals(this.aRecord, rhs.aRecord));
    }
    public override int GetHashCode()
    {
        return HashCode.Combine(dnsRecord, aRecord);
    }
}

public class ARecord
{
    public string name{ get; set; }
    public string address{ get; set; }
    public override bool Equals(object? obj)
    {
        if (obj is not ARecord rhs)
        {
            return false;
        }

        // Two records are equal when both name and address match.
        return rhs != null && (this.name == rhs.name && this.address == rhs.address);
    }
    public override int GetHashCode()
    {
        return HashCode.Combine(name, address);
    }
}

public class Redirect
{
    public string domain{ get; set; }
    public string primary{ get; set; }
    public string? secondary{ get; set; }
    public override bool Equals(object? obj)
    {
        if (obj is not Redirect rhs)
        {
            return false;
        }

        // Domain and both server strings must match; secondary may be null on both sides.
        return rhs != null && (this.domain == rhs.domain && this.primary == rhs.primary && this.secondary == rhs.secondary);
    }
    public override int GetHashCode()
    {
        return HashCode.Combine(domain, primary, secondary);
    }
}
