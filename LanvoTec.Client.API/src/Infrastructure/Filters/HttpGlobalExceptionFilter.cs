/*
 * Global MVC exception filter that turns any unhandled action exception into a response. A
 * ClientDomainException becomes a 400 whose body is its message, and it is logged as a warning.
 * Any other exception is logged as an error and becomes a 500 whose body holds a generic message,
 * plus the exception itself only in the Development environment. In both cases the exception is
 * marked as handled.
 */
using System.Net;
using LanvoTec.Client.API.Infrastructure.ActionResults;
using LanvoTec.Client.API.Infrastructure.Exceptions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Infrastructure.Filters
{
    public class HttpGlobalExceptionFilter : IExceptionFilter
    {
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<HttpGlobalExceptionFilter> _logger;

        public HttpGlobalExceptionFilter(IWebHostEnvironment env, ILogger<HttpGlobalExceptionFilter> log)
        {
            _logger = log;
            _environment = env;
        }

        public void OnException(ExceptionContext context)
        {
            // The exception's HResult is reused as the log event id, which only the error branch
            // passes to the logger.
            var eventId = new EventId(context.Exception.HResult);

            // This is an exact type comparison, so a class derived from ClientDomainException
            // falls into the 500 branch, not this one.
            if (context.Exception.GetType() == typeof(ClientDomainException))
            {
                _logger.LogWarning(context.Exception.Message);
                context.Result = new BadRequestObjectResult(context.Exception.Message);
                context.HttpContext.Response.StatusCode = (int) HttpStatusCode.BadRequest;
            }
            else
            {
                _logger.LogError(eventId, context.Exception, context.Exception.Message);

                var json = new JsonException { Messages = new[] { "An error ocurred." } };

                if (_environment.IsDevelopment())
                {   
                    json.Exception = context.Exception;
                }

                context.Result = new InternalServerErrorObjectResult(json);
                context.HttpContext.Response.StatusCode = (int) HttpStatusCode.InternalServerError;
            }

            // Marking it handled after Result is set stops the exception from propagating further.
            context.ExceptionHandled = true;
        }

        private class JsonException
        {
            public string[] Messages = null!;
            public object? Exception;
        }
    }
}
