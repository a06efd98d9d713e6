/*
 * Gathers a snapshot of the machine's non-loopback network interfaces, compares it with the
 * snapshot saved from an earlier run, and posts it to the server through the endpoint HTTP client.
 * Snapshots are stored as JSON in PreviousNetworkInformation.json under the application's base
 * directory. Read and save failures are logged and turned into an empty list or false instead of
 * being thrown, so a missing or unreadable file only makes the next comparison report a change.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using DotNext;
using DotNext.Threading;
using EndpointSecurity.Client.Interface;
using EndpointSecurity.Client.Model;
using Microsoft.Extensions.Logging;


namespace EndpointSecurity.Client.Processes
{
    public class NetworkService : INetworkService
    {
        private readonly ILogger<NetworkService> _logger;
        private readonly IEndpointHttpClientService _httpClient;
        /// <summary>
        /// Resolved against the application's base directory rather than the working directory; the
        /// read and save methods share it.
        /// </summary>
        private readonly string _fileName = Path.Join(AppDomain.CurrentDomain.BaseDirectory, "PreviousNetworkInformation.json");

        public NetworkService(ILogger<NetworkService> logger, IEndpointHttpClientService httpClient)
        {
            _logger = logger;
            _httpClient = httpClient;
        }

        public List<NetworkInformationDto> CollectNetworkInformation(CancellationToken cancellationToken)
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            var res = new List<NetworkInformationDto>();
            foreach (var it in interfaces)
            {
                // Loopback interfaces are left out of every snapshot, so they never affect change
                // detection.
                if (it.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    _logger.LogDebug("Skipping loopback device");
                    continue;
                }
                
                var props = it.GetIPProperties();
                var isUsingDhcp = false;
                // DHCP is read only for IPv4-capable interfaces; otherwise, or where the platform
                // cannot report it, IsUsingDhcp stays false.
                if (it.Supports(NetworkInterfaceComponent.IPv4))
                {
                    try
                    {
                        isUsingDhcp = props.GetIPv4Properties().IsDhcpEnabled;
                    }
                    catch (PlatformNotSupportedException)
                    {
                        _logger.LogWarning("This platform does not support checking DHCP status");
                    }
                }
                // These address sequences are deferred LINQ queries over the interface's IP
                // properties, evaluated when the DTO is enumerated or serialized.
                var dhcpServerAddresses = props.DhcpServerAddresses.Select(x => x.ToString());
                // IPv6 link-local addresses are dropped; all other unicast addresses keep their
                // prefix length, such as 24 for a /24 subnet.
                var ipAddresses = props
                    .UnicastAddresses.Where(x => !x.Address.IsIPv6LinkLocal)
                    .Select(x => new NetworkIpAddressDto{IpAddress = x.Address.ToString(), PrefixLength = x.PrefixLength});
                var dnsServerAddresses = props.DnsAddresses.Select(x => x.ToString());
                var gatewayAddresses = props.GatewayAddresses.Select(x => x.Address.ToString());

                var model = new NetworkInformationDto()
                {
                    Id = it.Id,
                    Description = it.Description,
                    Name = it.Name,
                    MacAddress = it.GetPhysicalAddress().ToString(),
                    NetworkInterfaceType = it.NetworkInterfaceType,
                    Operational = it.OperationalStatus == OperationalStatus.Up,
                    OperationalStatus = it.OperationalStatus,
                    IsUsingDhcp = isUsingDhcp,
                    DhcpServerAddresses = dhcpServerAddresses,
                    IpAddresses = ipAddresses,
                    DnsServerAddresses = dnsServerAddresses,
                    GatewayAddresses = gatewayAddresses
                };
                res.Add(model);
            }

            return res;
        }

        public async Task<bool> PostNetworkInformation(IEnumerable<NetworkInformationDto> networkInfo, CancellationToken cancellationToken)
        {
            // A null list is never sent, and false is returned.
            if (networkInfo == null)
            {
                _logger.LogInformation("Network information is null, not sent to server.");
                return false;
            }
            
            var jsonOptions = new JsonSerializerOptions()
            {
                WriteIndented = true,
            };
            
            _logger.LogInformation("Sending network information");
            // The indented JSON is built only for the debug log; the server call receives the
            // original objects.
            _logger.LogDebug("Network information being sent: {NetInfo}", JsonSerializer.Serialize(networkInfo, jsonOptions));

            var reportedSuccessfully = await _httpClient.PostNetworkInformation(networkInfo, cancellationToken);
            return reportedSuccessfully;
        }
        
        public bool CheckNetworkInfoChanged(IEnumerable<NetworkInformationDto> newInfo, IEnumerable<NetworkInformationDto> oldInfo, CancellationToken cancellationToken)
        {
            // Differing counts decide the result at once without serializing, so three interfaces
            // now against two saved counts as a change.
            if (newInfo.Count() != oldInfo.Count())
            {
                return true;
            }

            // Sorting by Id makes the result independent of the order in which interfaces were
            // listed, so the same adapters returned in a different order compare equal; each
            // element also passes through Order() before serialization.
            var newStr = JsonSerializer.Serialize(newInfo.OrderBy(x => x.Id).Select(x => x.Order()));
            var oldStr = JsonSerializer.Serialize(oldInfo.OrderBy(x => x.Id).Select(x => x.Order()));

            return oldStr != newStr;
        }

        public async Task<List<NetworkInformationDto>> ReadPreviousNetworkInformationAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Looking up any previously recorded network information");
            var previous = new List<NetworkInformationDto>();
            if (!File.Exists(_fileName))
            {
                _logger.LogInformation("No previous network information found. Starting from scratch");
                return previous;
            }

            try
            {
                using var openFileStream = File.OpenRead(_fileName);
                var content = await JsonSerializer.DeserializeAsync<List<NetworkInformationDto>>(openFileStream, cancellationToken: cancellationToken);
                // A file holding JSON null deserializes to null, which is replaced by the empty
                // list.
                previous = content ?? previous;
                _logger.LogDebug("Successfully read previous network information");
            }
            catch (Exception e)
            {
                // Any read or parse error, including cancellation, leaves the empty list, so the
                // caller sees no previous data.
                _logger.LogWarning("Unable to parse previous network information. Starting from scratch. Error: {error}", e.Message);
            }

            return previous;
        }

        public async Task<bool> SaveReportedNetworkInformationAsync(IEnumerable<NetworkInformationDto> networkInfo, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Saving updated network information");
            try
            {
                // File.Create replaces any existing snapshot, so only the most recently saved list
                // is kept.
                using var SaveFileStream = File.Create(_fileName);
                await JsonSerializer.SerializeAsync(SaveFileStream, networkInfo, cancellationToken: cancellationToken);
                await SaveFileStream.DisposeAsync();
                _logger.LogDebug("Successfully saved updated network information");
                return true;
            }
            catch (Exception e)
            {
                // Returns false so the caller can tell that the snapshot was not stored.
                _logger.LogWarning("Failed to save network information to local storage. Error: {error}", e.Message);
                return false;
            }
        }
    }
}
