// Stand-in for the SyslogDecode library (SyslogDecode.Model.SyslogSerializer), written from its callers in
// Fetch.Client.
using System.Globalization;

namespace SyslogDecode.Model;

public static class SyslogSerializer
{
    // Writes an RFC 5424 line whatever form the message arrived in; a missing header field is written as "-".
    public static string Serialize(ParsedSyslogMessage message)
    {
        var header = message.Header;
        var timestamp = header.Timestamp?.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture);
        var line = $"<{(int)message.Facility * 8 + (int)message.Severity}>1 {timestamp ?? "-"} {header.HostName ?? "-"} " +
                   $"{header.AppName ?? "-"} {header.ProcId ?? "-"} {header.MsgId ?? "-"} {message.RawStructuredData5424 ?? "-"}";
        return string.IsNullOrEmpty(message.Message) ? line : line + " " + message.Message;
    }
}
