namespace LorriNo.Move.Client.Services.Scanning;

/// <summary>
/// Typed client of the local LanvoTec client API for the processing status; no call uses it yet.
/// </summary>
public interface IProcessingStatusService
{
}

public class ProcessingStatusService : IProcessingStatusService
{
    private readonly HttpClient _httpClient;

    public ProcessingStatusService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }
}
