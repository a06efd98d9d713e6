using System.Net.Sockets;

namespace LanvoTec.Services.NetworkTestService
{
    public interface INetworkTestService
    {
        Task<bool> CanConnectToHost(string host, int port);
    }

    /// <summary>
    /// Tells whether a TCP connection to host:port opens within ten seconds.
    /// </summary>
    public class NetworkTestService : INetworkTestService
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public async Task<bool> CanConnectToHost(string host, int port)
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(Timeout);
            try
            {
                await client.ConnectAsync(host, port, cts.Token);
                return true;
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                return false;
            }
        }
    }
}
