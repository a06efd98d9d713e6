/*
 * Carries an error flag and message; both default to success with an empty message, and only
 * subclasses can set them.
 */
namespace LorriNo.Sync.Client;

public class ErrorResult : IErrorResult
{
    public bool IsError { get; protected set; } = false;
    
    public string ErrorMessage { get; protected set; } = string.Empty;
}
