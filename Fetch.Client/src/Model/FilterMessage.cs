/*
 * Carries a received message with its sequence number and sender IP address.
 */
using System.Net;

namespace Fetch.Client.Model
{
    public class FilterMessage
    {
        public ulong MessageNumber { get; set; }
        public IPAddress RemoteIP { get; set; }
        public string Message { get; set; }
    }
}
