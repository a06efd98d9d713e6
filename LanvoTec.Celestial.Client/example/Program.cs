// Runs one remote terminal session through the Celestial client services, with the LanvoTec client
// API at LinkClientUrl: marks the session ready, downloads the file it offers into the transfer
// folder (FileDownloadSettings:FileTransferDirPath), uploads a file, posts output and stops.
// Arguments: {sessionId} {fileId} {fileName} {fileSizeBytes} {file to upload}
using LanvoTec.Celestial.Client.Services;
using LanvoTec.Celestial.Client.Terminal;
using LanvoTec.Services.DigitalPlaformClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddHttpClient<ILanvoTecClientService, LanvoTecClientService>(httpClient =>
    httpClient.BaseAddress = new Uri(builder.Configuration["LinkClientUrl"]!));
builder.Services.AddCelestialClientServices(builder.Configuration);
builder.Services.AddSingleton<ITerminalProcessService, NoTerminal>();
using var host = builder.Build();

var api = host.Services.GetRequiredService<ICelestialClientApi>();
var files = host.Services.GetRequiredService<IFileTransferService>();
var sessionId = Guid.Parse(args[0]);
var uploadId = Guid.NewGuid();

await api.MarkSessionAsReady(sessionId);
await api.UpdateInstallationSessionState([sessionId]);
await api.PostClientUtcTime(DateTime.UtcNow);
await files.TransferFileToClient(sessionId, Guid.Parse(args[1]), args[2], long.Parse(args[3]));
await files.TransferFileFromClient(sessionId, uploadId, args[4]);
await api.PostResponseData(sessionId, $"received {args[2]}, sent {Path.GetFileName(args[4])} as {uploadId}\n");
await api.MarkSessionAsStopped(sessionId, "done");
await api.UpdateInstallationSessionState([]);

/// <summary>
/// This example runs no terminal.
/// </summary>
class NoTerminal : ITerminalProcessService
{
}
