// Stand-in for the SyslogDecode library (SyslogDecode.Model.RawSyslogMessage), written from its callers in
// Fetch.Client: one received line and the address it came from.
using System.Net;

namespace SyslogDecode.Model;

public class RawSyslogMessage
{
    public string Message { get; set; } = "";

    public IPAddress SourceIpAddress { get; set; }
}
