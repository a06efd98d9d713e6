using static LorriNo.Move.Tests.Service.MoveServiceFixture;

namespace LorriNo.Move.Tests.Service;

/// <summary>
/// Each command of the command line (006) against the running Move service.
/// </summary>
[Collection("MoveService")]
public class ServiceCommandTests(MoveServiceFixture f)
{
    [Fact]
    public async Task Status_shows_auth_the_source_configs_and_the_client_url_from_a_fresh_database()
    {
        var (exitCode, output, _) = await f.Cli("status");

        Assert.Equal(0, exitCode);
        Assert.Matches(@"Auth available\s+True", output);
        Assert.Matches(@"Source configs \(enabled\)\s+[1-9]", output);
        Assert.Contains(f.ApiUrl, output);
        Assert.True(File.Exists(Path.Combine(f.Root, "work", "MoveClientFileTransferContext.sqlite3")));
    }

    [Fact]
    public async Task Configs_list_shows_the_configurations_of_the_local_api()
    {
        var (exitCode, output, _) = await f.Cli("configs", "list");

        Assert.Equal(0, exitCode);
        Assert.Contains(Outbox.ToString(), output);
        Assert.Contains(Path.Combine(f.Root, "out"), output);
    }

    [Fact]
    public async Task Configs_reload_starts_a_configuration_added_since_at_once()
    {
        var location = Path.Combine(f.Root, "added");
        f.Configs[Guid.NewGuid()] = Config("Added", location);

        Assert.Equal(0, (await f.Cli("configs", "reload")).ExitCode);
        await Until(() => Task.FromResult(Directory.Exists(location)), 10);
    }

    [Fact]
    public async Task Packages_list_shows_the_package_made_of_a_source_file()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(f.Root, "out")).FullName, "a.txt"), "a");

        await Until(async () => (await f.Cli("packages", "list")).StdOut.Contains(Outbox.ToString()));
    }

    [Fact]
    public async Task Errors_list_shows_the_task_error_of_a_location_that_cannot_be_made()
    {
        await Until(async () => (await f.Cli("errors", "list")).StdOut.Contains(Broken.ToString()));
    }

    [Fact]
    public async Task Logs_tail_streams_the_lines_of_the_service_log()
    {
        var (exitCode, output, _) = await f.Cli("logs", "tail", "--lines", "1000");

        Assert.Equal(0, exitCode);
        Assert.Contains("Migrated database", output);
    }

    [Fact]
    public async Task Websocket_reconnect_fetches_a_fresh_token()
    {
        var before = f.FreshTokens;

        Assert.Equal(0, (await f.Cli("websocket", "reconnect")).ExitCode);
        Assert.True(f.FreshTokens > before);
    }
}
