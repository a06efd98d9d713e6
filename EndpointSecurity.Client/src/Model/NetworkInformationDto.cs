/*
 * Describes one network adapter: its identity, type, status and its DHCP, IP, DNS and gateway
 * addresses. Order produces a copy in which all four address lists are sorted. Two snapshots of
 * the same adapter then list their addresses in the same sequence, whatever order they were
 * collected in.
 */
using System.Net.NetworkInformation;

namespace EndpointSecurity.Client.Model;

public class NetworkInformationDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public NetworkInterfaceType NetworkInterfaceType { get; set; } = NetworkInterfaceType.Unknown;
    public OperationalStatus OperationalStatus { get; set; } = OperationalStatus.Unknown;
    public bool Operational { get; set; }
    public bool IsUsingDhcp { get; set; }

    /// <summary>
    /// The lists start empty rather than null, but a setter or deserializer can still assign null,
    /// which Order handles.
    /// </summary>
    public IEnumerable<string> DhcpServerAddresses { get; set; } = new List<string>();

    public IEnumerable<NetworkIpAddressDto> IpAddresses { get; set; } = new List<NetworkIpAddressDto>();

    public IEnumerable<string> DnsServerAddresses { get; set; } = new List<string>();
    public IEnumerable<string> GatewayAddresses { get; set; } = new List<string>();

    public NetworkInformationDto Order()
    {
        List<string> dhcpServerAddresses = DhcpServerAddresses?.OrderBy(x => x).ToList() ?? [];
        // IP entries are sorted only by address text. Entries with the same address keep their
        // original relative order, because OrderBy is stable.
        List<NetworkIpAddressDto> ipAddresses = IpAddresses?.OrderBy(x => x.IpAddress).ToList() ?? [];
        List<string> dnsServerAddresses = DnsServerAddresses?.OrderBy(x => x).ToList() ?? [];
        List<string> gatewayAddresses = GatewayAddresses?.OrderBy(x => x).ToList() ?? [];

        var result = new NetworkInformationDto
        {
            Id = Id,
            Name = Name,
            Description = Description,
            MacAddress = MacAddress,
            NetworkInterfaceType = NetworkInterfaceType,
            Operational = Operational,
            OperationalStatus = OperationalStatus,
            IsUsingDhcp = IsUsingDhcp,
            DhcpServerAddresses = dhcpServerAddresses,
            IpAddresses = ipAddresses,
            DnsServerAddresses = dnsServerAddresses,
            GatewayAddresses = gatewayAddresses
        };

        return result;
    }
}

/// <summary>
/// An address with its prefix length, for example 24 for a /24 network.
/// </summary>
public class NetworkIpAddressDto
{
    public string IpAddress { get; set; } = string.Empty;
    public int PrefixLength { get; set; }
}
