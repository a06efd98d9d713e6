/*
 * Immutable result of a port check. It records whether ports 2222 and 2223 are blocked and the
 * HTTP status of a proxy request sent through port 2223.
 */
namespace EndpointSecurity.Client.Model;

public class PortStatusDto
{
    public bool Blocked2222 { get; }
    public bool Blocked2223 { get; }
    public int HttpProxyStatus2223 { get; }

    public PortStatusDto(bool blocked2222, bool blocked2223, int proxyStatus)
    {
        Blocked2222 = blocked2222;
        Blocked2223 = blocked2223;
        HttpProxyStatus2223 = proxyStatus;
    }
}
