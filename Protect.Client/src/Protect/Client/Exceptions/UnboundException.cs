/*
 * Exception that UpdateRunningConfig throws to trigger a rollback or the fallback server.
 */
using System;

namespace Protect.Client.Exceptions;

public class UnboundException : Exception
{
    public UnboundException(string message) : base(message)
    {}
    public UnboundException(string message, Exception inner) : base(message, inner)
    {}
}
