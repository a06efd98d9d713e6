/*
 * Status values of the EraAgentSvc service, written to JSON by name; Error implicitly equals 5.
 */
using System.Text.Json.Serialization;

namespace EndpointSecurity.Client.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EEraAgentSvcStatus
{
    Unknown = 0,
    ServiceOk = 1,
    ServiceStopped = 2,
    ServiceRestartSuccess = 3,
    ServiceRestartFailed = 4,
    Error
}
