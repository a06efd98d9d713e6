namespace LorriNo.Sync.Client;

public interface IErrorResult
{
    bool IsError { get; }

    string ErrorMessage { get; }
}
