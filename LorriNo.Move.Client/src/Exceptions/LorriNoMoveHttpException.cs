/*
 * Exception thrown by CheckForHttpErrors for 4xx responses; its constructors only pass the message
 * and inner exception to Exception.
 */
namespace LorriNo.Move.Client.Exceptions
{
    public class LorriNoMoveHttpException : Exception
    {
        public LorriNoMoveHttpException()
        { }

        public LorriNoMoveHttpException(string message)
            : base(message)
        { }

        public LorriNoMoveHttpException(string message, Exception inner)
            : base(message, inner)
        { }
    }

}
