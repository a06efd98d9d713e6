namespace LorriNo.Move.Client.Services.MoveServer.Exceptions;

/// <summary>
/// The package hash on the move server differs from the local one.
/// </summary>
public class HashValidationException : Exception
{
    public HashValidationException(string message) : base(message)
    {
    }
}
