using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace LanvoTec.Client.API.Infrastructure.ActionResults
{
    public class InternalServerErrorObjectResult : ObjectResult
    {
        public InternalServerErrorObjectResult(object error)
            : base(error)
        {
            StatusCode = StatusCodes.Status500InternalServerError;
        }
    }
}
