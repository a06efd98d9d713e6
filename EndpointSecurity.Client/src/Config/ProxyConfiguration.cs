/*
 * Holds the proxy and installer-download settings, a small record of installed-client details, a
 * failure report for the proxy service, and a static helper that saves a ProxyConfiguration to a
 * JSON file and loads it back. ProxyConfiguration compares by value: Equals and GetHashCode both
 * use the same seven properties. Two configurations built or loaded at different times therefore
 * count as equal when every setting matches.
 */
namespace EndpointSecurity.Client.Config;

public class ProxyConfiguration
{
    /// <summary>
    /// Defaults to 3128 when the property is not set in code or is absent from the JSON being read.
    /// </summary>
    public int ProxyPort { get; set; } = 3128;

    public bool ProxyEnabled { get; set; }

    /// <summary>
    /// Starts as true, unlike the other flags, so it stays true unless a value explicitly sets it
    /// false.
    /// </summary>
    public bool RouteThroughGarratoProxy { get; set; } = true;

    /// <summary>
    /// Automaticaly download ESET using the proxy from DP Link.
    /// </summary>
    public bool DownloadAutomatically { get; set; }

    public Uri? EndpointSecurityUri { get; set; }

    public Uri? EndpointSecurity32bitUri { get; set; }

    public Uri? ServerSecurityUri { get; set; }
    
    /// <summary>
    /// Checks null, then the same reference, then the type, then each setting in turn, returning
    /// false at the first difference. The URIs are compared with Uri's equality operator, which
    /// compares the addresses by value rather than by reference.
    /// </summary>
    public override bool Equals(object? obj)
    {
        // If the passed object is null
        if (obj == null)
        {
            return false;
        }

        // If they are in the same memory address
        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Cast the input object to the same type
        if (obj is not ProxyConfiguration other)
        {
            return false;
        }

        if (ProxyEnabled != other.ProxyEnabled)
        {
            return false;
        }

        if (ProxyPort != other.ProxyPort)
        {
            return false;
        }

        if (DownloadAutomatically != other.DownloadAutomatically)
        {
            return false;
        }

        if (EndpointSecurityUri != other.EndpointSecurityUri)
        {
            return false;
        }

        if (EndpointSecurity32bitUri != other.EndpointSecurity32bitUri)
        {
            return false;
        }

        if (ServerSecurityUri != other.ServerSecurityUri)
        {
            return false;
        }

        return RouteThroughGarratoProxy == other.RouteThroughGarratoProxy;
    }

    /// <summary>
    /// Combines exactly the fields Equals compares, so equal configurations hash equally. Add any
    /// new property to both methods together.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hashCode = new HashCode();
        hashCode.Add(ProxyEnabled);
        hashCode.Add(ProxyPort);
        hashCode.Add(DownloadAutomatically);
        hashCode.Add(EndpointSecurityUri);
        hashCode.Add(EndpointSecurity32bitUri);
        hashCode.Add(ServerSecurityUri);
        hashCode.Add(RouteThroughGarratoProxy);
        return hashCode.ToHashCode();
    }
}

public class ClientInfo
{
    public bool IsEsetInstalled { get; set; }
    public string ProductVersion { get; set; } = string.Empty;
    public Guid ProductInstanceId { get; set; }
}

/// <summary>
/// To read and write config file.
/// </summary>
public static class JsonSerialization
{
    /// <summary>
    /// Serializes before opening the file, so a serialization error leaves an existing file
    /// untouched. The false argument truncates any previous contents instead of appending. The
    /// finally block closes the writer even if the write throws.
    /// </summary>
    public static void WriteConfigToFile(string filePath, ProxyConfiguration objectToWrite)
    {
        TextWriter? writer = null;
        try
        {
            var contentsToWriteToFile = System.Text.Json.JsonSerializer.Serialize(objectToWrite);
            writer = new StreamWriter(filePath, false);
            writer.Write(contentsToWriteToFile);
        }
        finally
        {
            writer?.Close();
        }
    }

    /// <summary>
    /// Returns null only when the file does not exist, or when it contains the JSON literal null.
    /// Other failures propagate to the caller, such as malformed JSON or a missing directory (which
    /// raises DirectoryNotFoundException, not FileNotFoundException). The reader is closed in every
    /// case.
    /// </summary>
    public static ProxyConfiguration? ReadConfigFromFile(string filePath)
    {
        TextReader? reader = null;

        try
        {
            reader = new StreamReader(filePath);
            var fileContents = reader.ReadToEnd();
            return System.Text.Json.JsonSerializer.Deserialize<ProxyConfiguration>(fileContents);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        finally
        {
            reader?.Close();
        }
    }
}

/// <summary>
/// Describes a failure of the proxy service, with text for the user and the kind of operation that
/// failed.
/// </summary>
public class ApacheServiceFailed
{
    public bool ApacheProxyRunning { get; set; }

    /// <summary>
    /// Cause for error to be shown to user.
    /// </summary>
    public string ?Cause { get; set; }

    /// <summary>
    /// Problem type E.g. Enable/Disable Proxy.
    /// </summary>
    public string ?ProblemType { get; set; }
}
