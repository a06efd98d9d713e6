namespace LorriNo.Move.Client.Services.MoveServer.Exceptions;

/// <summary>
/// The move server refused the token.
/// </summary>
public class MoveServerAuthorizationException : Exception
{
    public MoveServerAuthorizationException(string message) : base(message)
    {
    }
}
