using LanvoTec.Serilog;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace LanvoTec.Tests.Platform;

public class LoggingTests
{
    [Fact]
    public void Writes_file_and_json_logs_where_the_options_say_without_filtered_namespaces()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using (var host = Host.CreateDefaultBuilder().UseLanvoTecLogging(cfg =>
               {
                   cfg.FileLoggingEnabled = true;
                   cfg.FileLoggingFormat = Path.Combine(dir, "logs", "App-.log");
                   cfg.JsonFileLoggingEnabled = true;
                   cfg.JsonFileLoggingFormat = Path.Combine(dir, "logs", "json", "App-.log");
                   cfg.NamespaceFilters.Add("Noisy", LogEventLevel.Warning);
               }).Build())
        {
            var loggers = host.Services.GetRequiredService<ILoggerFactory>();
            loggers.CreateLogger("App.Worker").LogInformation("kept {Number}", 42);
            loggers.CreateLogger("Noisy.Part").LogInformation("dropped");
        }

        var text = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs")).Single());
        var json = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs", "json")).Single());
        Assert.Contains("[INF] kept 42", text);
        Assert.Contains("\"@t\"", json);
        Assert.Contains("\"Number\":42", json);
        Assert.DoesNotContain("dropped", text + json);
    }
}
