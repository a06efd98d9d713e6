namespace LorriNo.Move.Client.Services.MoveServer.Exceptions;

/// <summary>
/// The move server got an offset it cannot use.
/// </summary>
public class InvalidOffsetException : Exception
{
    public InvalidOffsetException(string message) : base(message)
    {
    }
}
