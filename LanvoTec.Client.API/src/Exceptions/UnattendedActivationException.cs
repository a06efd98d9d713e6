/*
 * Exception that carries only a message and adds no members.
 */
using System;

namespace LanvoTec.Client.API.Exceptions
{
    public class UnattendedActivationException : Exception
    {
        public UnattendedActivationException(string message) : base(message)
        {
        }
    }
}
