// Stand-in for the SyslogDecode library (SyslogDecode.Model.ParsedSyslogMessage and its header), written from its
// callers in Fetch.Client.
namespace SyslogDecode.Model;

public class ParsedSyslogMessage
{
    public RawSyslogMessage Source { get; set; }

    public PayloadType PayloadType { get; set; }

    public Facility Facility { get; set; }

    public Severity Severity { get; set; }

    public SyslogHeader Header { get; set; } = new();

    // The SD-ELEMENTs of an RFC 5424 line as they were sent; null when the line has none.
    public string? RawStructuredData5424 { get; set; }

    public string? Message { get; set; }
}

public class SyslogHeader
{
    public DateTime? Timestamp { get; set; }

    public string? HostName { get; set; }

    public string? AppName { get; set; }

    public string? ProcId { get; set; }

    public string? MsgId { get; set; }
}
