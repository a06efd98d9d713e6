/*
 * Pairs a parsed syslog message and its sequence number with string headers.
 */
using SyslogDecode.Model;
using System.Collections.Generic;

namespace Fetch.Client.Model
{
    public class SenderMessage
    {
        public ulong MessageNumber { get; set; }

        public ParsedSyslogMessage Message { get; set; }

        public Dictionary<string, string> Headers { get; set; }
    }
}
