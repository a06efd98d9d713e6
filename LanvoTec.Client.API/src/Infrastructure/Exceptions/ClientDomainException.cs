/*
 * Exception type for domain errors; the global exception filter turns exactly this type into a 400
 * response that carries its message.
 */
using System;

namespace LanvoTec.Client.API.Infrastructure.Exceptions
{
    public class ClientDomainException : Exception
    {
        public ClientDomainException()
        { }

        public ClientDomainException(string message)
            : base(message)
        { }

        public ClientDomainException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
