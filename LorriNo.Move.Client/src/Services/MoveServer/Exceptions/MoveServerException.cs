namespace LorriNo.Move.Client.Services.MoveServer.Exceptions;

/// <summary>
/// The move server failed or closed the connection with an unknown reason.
/// </summary>
public class MoveServerException : Exception
{
    public MoveServerException(string message) : base(message)
    {
    }
}
