using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Protect.Client;

namespace LanvoTec.Tests.Protect;

[Collection("Unbound")]
public class UnboundTests
{
    /// <summary>
    /// Starts Server/unbound with Server/service.conf from the output folder (root: it listens on port 53).
    /// </summary>
    [Fact]
    public void Unbound_starts_from_the_server_folder_and_answers_status_on_its_control_port()
    {
        var runner = new UnboundRunner(NullLogger<UnboundRunner>.Instance, new ConfigurationBuilder().Build());
        try
        {
            runner.Run();
            Assert.True(runner.IsRunning());
            Assert.True(runner.IsActive());
        }
        finally
        {
            runner.Stop();
        }

        Assert.False(runner.IsRunning());
    }
}
