using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;

namespace LanvoTec.Client.API.Infrastructure
{
    /// <summary>
    /// Reads a text/plain body into a string parameter and an application/octet-stream body into a
    /// byte[] parameter.
    /// </summary>
    public class RawRequestBodyFormatter : InputFormatter
    {
        public RawRequestBodyFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/plain"));
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/octet-stream"));
        }

        protected override bool CanReadType(System.Type type)
        {
            return type == typeof(string) || type == typeof(byte[]);
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var request = context.HttpContext.Request;

            if (context.ModelType == typeof(string))
            {
                using var reader = new StreamReader(request.Body);
                return await InputFormatterResult.SuccessAsync(await reader.ReadToEndAsync());
            }

            using var stream = new MemoryStream();
            await request.Body.CopyToAsync(stream);
            return await InputFormatterResult.SuccessAsync(stream.ToArray());
        }
    }
}
