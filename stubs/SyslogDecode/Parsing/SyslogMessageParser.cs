// Stand-in for the SyslogDecode library (SyslogDecode.Parsing.SyslogMessageParser), written from its callers in
// Fetch.Client: parses RFC 5424 and RFC 3164 lines, tells CEF records apart and leaves a line without a valid
// PRI as Unknown with nothing extracted.
using System.Globalization;
using System.Text.RegularExpressions;
using SyslogDecode.Model;

namespace SyslogDecode.Parsing;

public class SyslogMessageParser
{
    // RFC 3164 4.1.2: "Mmm dd hh:mm:ss", the day padded with a space.
    private static readonly Regex Rfc3164Timestamp = new(@"^([A-Z][a-z]{2}) ([ \d]\d) (\d\d:\d\d:\d\d) ", RegexOptions.Compiled);

    // RFC 3164 4.1.3: the MSG starts with a TAG, optionally "[pid]", then ':'.
    private static readonly Regex Rfc3164Tag = new(@"^([^\s:\[\]]{1,32})(?:\[([^\]]*)\])?: ?", RegexOptions.Compiled);

    public static SyslogMessageParser CreateDefault() => new();

    public ParsedSyslogMessage Parse(RawSyslogMessage rawMessage)
    {
        var message = new ParsedSyslogMessage { Source = rawMessage };
        var line = rawMessage.Message.TrimEnd('\r', '\n', '\0');

        // RFC 3164 4.3.3: a line without a valid PRI counts as user-level notice (PRI 13).
        var hasPri = TryReadPri(line, out var pri, out var rest);
        if (!hasPri)
        {
            pri = 13;
        }

        message.Facility = (Facility)(pri / 8);
        message.Severity = (Severity)(pri % 8);

        if (!hasPri)
        {
            message.PayloadType = line.StartsWith("CEF:", StringComparison.Ordinal) ? PayloadType.CEF : PayloadType.Unknown;
            return message;
        }

        if (rest.StartsWith("1 ", StringComparison.Ordinal))
        {
            Parse5424(message, rest[2..]);
        }
        else
        {
            Parse3164(message, rest);
        }

        if (message.Message?.StartsWith("CEF:", StringComparison.Ordinal) == true)
        {
            message.PayloadType = PayloadType.CEF;
        }

        return message;
    }

    // RFC 5424 6.2.1: "<", one to three digits, ">", the value at most 191.
    private static bool TryReadPri(string line, out int pri, out string rest)
    {
        pri = 0;
        rest = line;
        var end = line.IndexOf('>');
        if (!line.StartsWith('<') || end < 2 || end > 4
            || !int.TryParse(line.AsSpan(1, end - 1), NumberStyles.None, CultureInfo.InvariantCulture, out pri)
            || pri > 191)
        {
            return false;
        }

        rest = line[(end + 1)..];
        return true;
    }

    // RFC 5424 6: TIMESTAMP HOSTNAME APP-NAME PROCID MSGID STRUCTURED-DATA [MSG], "-" for an absent field.
    private static void Parse5424(ParsedSyslogMessage message, string text)
    {
        message.PayloadType = PayloadType.Rfc5424;
        var fields = text.Split(' ', 6);
        string? Field(int i) => i < fields.Length && fields[i] != "-" ? fields[i] : null;

        if (DateTimeOffset.TryParse(Field(0), CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestamp))
        {
            message.Header.Timestamp = timestamp.UtcDateTime;
        }

        message.Header.HostName = Field(1);
        message.Header.AppName = Field(2);
        message.Header.ProcId = Field(3);
        message.Header.MsgId = Field(4);

        var rest = fields.Length > 5 ? fields[5] : "";
        var sdLength = rest.StartsWith('-') ? 1 : StructuredDataLength(rest);
        if (sdLength > 1)
        {
            message.RawStructuredData5424 = rest[..sdLength];
        }

        // RFC 5424 6.4: a UTF-8 MSG may start with a BOM.
        var msg = rest[sdLength..];
        msg = (msg.StartsWith(' ') ? msg[1..] : msg).TrimStart('\uFEFF');
        message.Message = msg.Length > 0 ? msg : null;
    }

    // Length of the SD-ELEMENTs at the start of text; '"', '\' and ']' are escaped with '\' inside a value
    // (RFC 5424 6.3.3). 0 when there are none or the last one is not closed.
    private static int StructuredDataLength(string text)
    {
        var i = 0;
        while (i < text.Length && text[i] == '[')
        {
            var inValue = false;
            for (i++; i < text.Length; i++)
            {
                if (inValue && text[i] == '\\')
                {
                    i++;
                }
                else if (text[i] == '"')
                {
                    inValue = !inValue;
                }
                else if (!inValue && text[i] == ']')
                {
                    break;
                }
            }

            if (i >= text.Length)
            {
                return 0;
            }

            i++;
        }

        return i;
    }

    // RFC 3164 4.1: TIMESTAMP HOSTNAME MSG. Without a valid TIMESTAMP the rest is all MSG (4.3.2) and the
    // receiver supplies time and host.
    private static void Parse3164(ParsedSyslogMessage message, string text)
    {
        message.PayloadType = PayloadType.Rfc3164;
        var match = Rfc3164Timestamp.Match(text);
        var now = DateTime.Now;
        if (match.Success && DateTime.TryParseExact(
                $"{match.Groups[1].Value} {match.Groups[2].Value.Trim()} {now.Year} {match.Groups[3].Value}",
                "MMM d yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var timestamp))
        {
            // The year is not sent: a date more than a day ahead is from last year (a December line read in January).
            message.Header.Timestamp = (timestamp > now.AddDays(1) ? timestamp.AddYears(-1) : timestamp).ToUniversalTime();
            text = text[match.Length..];

            // A sender that leaves out HOSTNAME goes straight on with the TAG, which ends in ':'.
            var host = text.Split(' ', 2)[0];
            if (host.Length > 0 && !host.EndsWith(':'))
            {
                message.Header.HostName = host;
                text = text[host.Length..].TrimStart(' ');
            }
        }

        // A CEF record has no TAG: its "CEF:" prefix stays in the message.
        var tag = text.StartsWith("CEF:", StringComparison.Ordinal) ? Match.Empty : Rfc3164Tag.Match(text);
        if (tag.Success)
        {
            message.Header.AppName = tag.Groups[1].Value;
            message.Header.ProcId = tag.Groups[2].Success ? tag.Groups[2].Value : null;
            text = text[tag.Length..];
        }

        message.Message = text.Length > 0 ? text : null;
    }
}
