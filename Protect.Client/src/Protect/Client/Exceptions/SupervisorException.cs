/*
 * Exception that carries a message and a Reason value, NotRunning or NotActive; the second
 * constructor takes an inner exception instead of a reason.
 */
using System;

namespace Protect.Client.Exceptions;

public class SupervisorException : Exception
{
    public Reason reason { get; }
    public SupervisorException(string message, Reason reason) : base(message)
    {
        this.reason = reason;
    }
    public SupervisorException(string message, Exception inner) : base(message, inner)
    {
        this.reason = reason;
    }

    public enum Reason
    {
        NotRunning,
        NotActive
    }
}
