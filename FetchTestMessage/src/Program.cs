/*
 * Builds one RFC 5424 syslog line stamped with the current UTC time, sends it as a single UDP
 * datagram to port 514 on the local host, and reports the outcome on the console and in the exit
 * code.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace FetchTestMessage
{
    internal class Program
    {
        private static int Main()
        {
            // Build a simple unique RFC5424 message and send it to udp:localhost:514
            string timestamp = DateTimeOffset.UtcNow.ToString("yyyy'-'MM'-'ddTHH':'mm':'ss'.'ffffffK");
            // PRI 134 is facility 16 times 8 plus severity 6; the four dashes are nil app-name,
            // procid, msgid and structured data.
            string message = $"<134>1 {timestamp} FetchTestDevice - - - - Fetch test message";
            byte[] payload = Encoding.ASCII.GetBytes(message);

            var client = new UdpClient();
            try
            {
                // UDP gives no delivery acknowledgement, so reaching the next line only means the
                // datagram was handed to the socket.
                client.Send(payload, payload.Length, "127.0.0.1", 514);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to send syslog message. Exception: " + ex.Message);
                return 1;
            }

            Console.WriteLine("Sent syslog message: " + message);
            return 0;
        }
    }
}
