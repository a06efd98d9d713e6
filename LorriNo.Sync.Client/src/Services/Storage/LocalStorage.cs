namespace LorriNo.Sync.Client.Services.Storage;

/// <summary>
/// Local storage of the sync client; no call reaches it yet.
/// </summary>
public interface ILocalStorageService;

public class LocalStorage : ILocalStorageService;
