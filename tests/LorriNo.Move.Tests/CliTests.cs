namespace LorriNo.Move.Tests;

public class CliTests
{
    [Fact]
    public async Task A_command_against_a_port_where_nothing_listens_exits_1_with_an_error()
    {
        var (exitCode, _, stderr) = await ProgramRunner.RunAsync("LorriNo.Move.Client.Cli", "status", "--uri", "http://127.0.0.1:1");

        Assert.Equal(1, exitCode);
        Assert.StartsWith("Error: ", stderr);
    }
}
