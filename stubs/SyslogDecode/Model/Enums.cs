// Stand-in for the SyslogDecode library (SyslogDecode.Model enums), written from its callers in Fetch.Client.
// Severity and Facility carry the numbers of RFC 5424 section 6.2.1.
namespace SyslogDecode.Model;

public enum Severity : byte
{
    Emergency,
    Alert,
    Critical,
    Error,
    Warning,
    Notice,
    Informational,
    Debug
}

public enum Facility : byte
{
    Kernel,
    UserLevel,
    MailSystem,
    SystemDaemons,
    Security,
    Syslogd,
    LinePrinter,
    NetworkNews,
    Uucp,
    Clock,
    Authorization,
    Ftp,
    Ntp,
    LogAudit,
    LogAlert,
    ClockDaemon,
    Local0,
    Local1,
    Local2,
    Local3,
    Local4,
    Local5,
    Local6,
    Local7
}

public enum PayloadType
{
    Unknown,
    Rfc5424,
    Rfc3164,
    CEF
}
