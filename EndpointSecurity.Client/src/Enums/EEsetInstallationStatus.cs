/*
 * Stages of fetching and installing the installer, written to JSON by name; each phase starts at a
 * multiple of ten, with 8 ending failure and 9 completion.
 */
using System.Text.Json.Serialization;

namespace EndpointSecurity.Client.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EEsetInstallationStatus
{
    NotStarted = 1,

    DownloadStarted = 10,
    DownloadFailed = 18,
    DownloadCompleted = 19,

    InstallationStarted = 20,
    InstallationFailed = 28,
    InstallationCompleted = 29
}
