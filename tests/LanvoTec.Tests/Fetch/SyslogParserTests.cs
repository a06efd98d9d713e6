using System.Net;
using SyslogDecode.Model;
using SyslogDecode.Parsing;

namespace LanvoTec.Tests.Fetch;

public class SyslogParserTests
{
    static ParsedSyslogMessage Parse(string line) =>
        SyslogMessageParser.CreateDefault().Parse(new RawSyslogMessage { Message = line, SourceIpAddress = IPAddress.Loopback });

    [Fact]
    public void Rfc5424_with_structured_data_parses_and_serializes_back_unchanged()
    {
        const string sd = """[exampleSDID@32473 iut="3" eventSource="App\]lication"][examplePriority@32473 class="high"]""";
        var line = $"<165>1 2003-10-11T22:14:15.003000Z mymachine.example.com evntslog - ID47 {sd} An application event";

        var parsed = Parse(line + "\n");

        Assert.Equal(PayloadType.Rfc5424, parsed.PayloadType);
        Assert.Equal((Facility.Local4, Severity.Notice), (parsed.Facility, parsed.Severity));
        Assert.Equal(new DateTime(2003, 10, 11, 22, 14, 15, 3, DateTimeKind.Utc), parsed.Header.Timestamp);
        Assert.Equal(("mymachine.example.com", "evntslog", null, "ID47"), (parsed.Header.HostName, parsed.Header.AppName, parsed.Header.ProcId, parsed.Header.MsgId));
        Assert.Equal(sd, parsed.RawStructuredData5424);
        Assert.Equal("An application event", parsed.Message);
        Assert.Equal(line, SyslogSerializer.Serialize(parsed));
    }

    [Fact]
    public void Rfc3164_parses_host_tag_and_local_timestamp_and_serializes_as_rfc5424()
    {
        var parsed = Parse("<34>Oct  1 22:14:15 mymachine su[230]: 'su root' failed for lonvick");

        Assert.Equal(PayloadType.Rfc3164, parsed.PayloadType);
        Assert.Equal((Facility.Security, Severity.Critical), (parsed.Facility, parsed.Severity));
        var local = parsed.Header.Timestamp!.Value.ToLocalTime();
        Assert.Equal((10, 1, new TimeSpan(22, 14, 15)), (local.Month, local.Day, local.TimeOfDay));
        Assert.True(local <= DateTime.Now.AddDays(1));
        Assert.Equal(("mymachine", "su", "230"), (parsed.Header.HostName, parsed.Header.AppName, parsed.Header.ProcId));
        Assert.Equal("'su root' failed for lonvick", parsed.Message);
        Assert.EndsWith(" mymachine su 230 - - 'su root' failed for lonvick", SyslogSerializer.Serialize(parsed));
        Assert.StartsWith("<34>1 ", SyslogSerializer.Serialize(parsed));
    }

    [Fact]
    public void A_line_that_is_not_syslog_is_unknown_with_nothing_extracted_and_cef_is_told_apart()
    {
        // Fetch.Client's filter then fills in the sender address, receive time and raw text, as user-level notice.
        foreach (var line in new[] { "this is not syslog", "<999>bad priority" })
        {
            var parsed = Parse(line);
            Assert.Equal(PayloadType.Unknown, parsed.PayloadType);
            Assert.Equal((Facility.UserLevel, Severity.Notice), (parsed.Facility, parsed.Severity));
            Assert.Equal((null, null, null), (parsed.Header.HostName, parsed.Header.Timestamp, parsed.Message));
            Assert.Equal(IPAddress.Loopback, parsed.Source.SourceIpAddress);
        }

        Assert.Equal(PayloadType.CEF, Parse("CEF:0|Vendor|Product|1.0|100|Blocked|5|src=127.0.0.1").PayloadType);
        var cef = Parse("<131>Oct 11 22:14:15 fw CEF:0|Vendor|Product|1.0|100|Blocked|5|src=127.0.0.1");
        Assert.Equal((PayloadType.CEF, "fw", Severity.Error), (cef.PayloadType, cef.Header.HostName, cef.Severity));
    }
}
