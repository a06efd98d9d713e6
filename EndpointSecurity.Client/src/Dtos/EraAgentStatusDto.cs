/*
 * Carries the agent service status and an error message that defaults to empty.
 */
using EndpointSecurity.Client.Enums;

namespace EndpointSecurity.Client.Dtos;

public class EraAgentStatusDto
{
    public EEraAgentSvcStatus EraAgentSvcStatus { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}
