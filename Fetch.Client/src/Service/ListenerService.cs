/*
 * Binds a UDP socket on FetchPort (default 514) on all interfaces. It decodes each datagram as
 * UTF-8 and writes it, with a running sequence number and the sender IP, to the filter channel
 * until shutdown closes the socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Fetch.Client.Configuration;
using Fetch.Client.Model;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Fetch.Client.Service;

public class ListenerService(ILogger<ListenerService> logger, ConfigurationContext configurationService, IConfiguration configuration, ChannelWriter<FilterMessage> filterWriter) : BackgroundService
{
    private readonly ILogger<ListenerService> _logger = logger;

    private readonly ConfigurationContext _configurationService = configurationService;

    private readonly IConfiguration _configuration = configuration;

    private readonly ChannelWriter<FilterMessage> _filterWriter = filterWriter;

    /// <summary>
    /// Incremented only by the single receive loop, so the numbers rise by one per datagram and the
    /// first message gets 1.
    /// </summary>
    private ulong _messageNumber = 0;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Starting Listener Service");

        var listenerPort = _configuration.GetValue<int>("FetchPort", 514);
        var endpoint = new IPEndPoint(IPAddress.Any, listenerPort);

        UdpClient udpSock;

        // Binding is retried every 30 seconds, for example while the port is taken; a cancellation
        // during the wait ends the method with that exception.
        while (true)
        {
            try
            {
                udpSock = new UdpClient(endpoint);
                break;
            }
            catch (SocketException ex)
            {
                _logger.LogError("Failed to create UDP socket. Error message: {errormessage}", ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }

        _logger.LogInformation("UDP socket started listening on port {portnumber}", listenerPort);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var receivedResults = await udpSock.ReceiveAsync(stoppingToken);

                _messageNumber++;

                var message = Encoding.UTF8.GetString(receivedResults.Buffer);
                _logger.LogDebug("[{MessageNumber}] New message received", _messageNumber);
                _logger.LogTrace("[{MessageNumber}] Raw syslog: {SyslogMessage}", _messageNumber, message);

                // The write does not use stoppingToken, so a datagram already received is still
                // handed to the filter channel during shutdown.
                await _filterWriter.WriteAsync(new FilterMessage()
                {
                    MessageNumber = _messageNumber,
                    RemoteIP = receivedResults.RemoteEndPoint.Address,
                    Message = message,
                }, CancellationToken.None);
            }
            catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
            {
                _logger.LogInformation("Stopping Listener Service");
                break;
            }
            catch (Exception ex)
            {
                // Other receive errors are logged, and the loop reads again.
                _logger.LogInformation("Unable to read from socket. Error: {errormessage}, retrying", ex.Message);
            }

        }

        udpSock.Close();
    }
}
