/*
 * Saved copy of a port check together with the time it was taken. The JSON constructor lets
 * System.Text.Json restore the get-only LastUpdated. The DTO constructor stamps the current UTC
 * time instead.
 */
using System.Text.Json.Serialization;
using EndpointSecurity.Client.Interface;

namespace EndpointSecurity.Client.Model;

[Serializable]
public class PreviousPortStatus
{
    public bool Blocked2222 { get; set; }
    public bool Blocked2223 { get; set; }
    public int HttpProxyStatus2223 { get; set; }
    public DateTime LastUpdated { get; }

    /// <summary>
    /// For System.Text.Json to bind the parameters, their names must match the property names,
    /// ignoring case.
    /// </summary>
    [JsonConstructor]
    public PreviousPortStatus(bool blocked2222, bool blocked2223, int httpProxyStatus2223, DateTime lastUpdated)
    {
        Blocked2222 = blocked2222;
        Blocked2223 = blocked2223;
        HttpProxyStatus2223 = httpProxyStatus2223;
        LastUpdated = lastUpdated;
    }

    public PreviousPortStatus(PortStatusDto dto)
    {
        Blocked2222 = dto.Blocked2222;
        Blocked2223 = dto.Blocked2223;
        HttpProxyStatus2223 = dto.HttpProxyStatus2223;

        // Uses UTC so the saved timestamp does not depend on the machine's time zone.
        LastUpdated = DateTime.UtcNow;

    }
}
