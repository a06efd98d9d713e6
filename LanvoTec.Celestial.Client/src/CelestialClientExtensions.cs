using LanvoTec.Celestial.Client.Configuration;
using LanvoTec.Handlers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LanvoTec.Celestial.Client.Services;

public static class CelestialClientExtensions
{
    /// <summary>
    /// The Celestial API client, sent with the LanvoTec client's token, and the file transfer
    /// services with their settings. The host registers ILanvoTecClientService and its
    /// ITerminalProcessService.
    /// </summary>
    public static IServiceCollection AddCelestialClientServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<FileDownloadSettings>(configuration.GetSection(nameof(FileDownloadSettings)));
        services.Configure<FileUploadSettings>(configuration.GetSection(nameof(FileUploadSettings)));
        services.AddTransient<AuthHandler>();
        services.AddHttpClient<ICelestialClientApi, CelestialClientApi>().AddHttpMessageHandler<AuthHandler>();
        services.AddTransient<IFileDownloadService, FileDownloadService>();
        services.AddTransient<IFileUploadService, FileUploadService>();
        services.AddTransient<IFileTransferService, FileTransferService>();
        return services;
    }
}
