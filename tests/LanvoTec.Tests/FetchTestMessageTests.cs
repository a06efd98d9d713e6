using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanvoTec.Tests;

public class FetchTestMessageTests
{
    [Fact]
    public async Task The_test_program_delivers_an_rfc5424_line_with_pri_134_to_udp_514()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 514));
        var received = listener.ReceiveAsync();

        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FetchTestMessage.dll")) { RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        await process.WaitForExitAsync();

        Assert.Equal(0, process.ExitCode);
        var line = Encoding.ASCII.GetString((await received.WaitAsync(TimeSpan.FromSeconds(10))).Buffer);
        Assert.Matches(@"^<134>1 \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{6}(Z|[+-]\d\d:\d\d) FetchTestDevice - - - - Fetch test message$", line);
    }
}
