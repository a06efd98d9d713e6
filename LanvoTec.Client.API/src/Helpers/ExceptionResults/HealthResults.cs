using Microsoft.AspNetCore.Mvc;

namespace Helpers.ExceptionResults
{
    public static class HealthResults
    {
        /// <summary>
        /// A problem body for a request the client could not carry out; the status is the result's.
        /// </summary>
        public static ProblemDetails BadGatewayFix(string message)
        {
            return new ProblemDetails { Title = message };
        }
    }
}
