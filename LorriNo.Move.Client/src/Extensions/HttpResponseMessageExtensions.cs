using LorriNo.Move.Client.Exceptions;

namespace LorriNo.Move.Client.Extensions
{
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Reads the body so the server's error text becomes the exception message; returns the
        /// response unchanged on success.
        /// </summary>
        public static async Task<HttpResponseMessage> CheckForHttpErrors(this HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();

                // Client errors (4xx) map to LorriNoMoveHttpException so callers can tell them
                // apart from other HTTP failures.
                if (400 <= (int)response.StatusCode && (int)response.StatusCode <= 499)
                {
                    throw new LorriNoMoveHttpException(content);
                }
                throw new HttpRequestException(content);
            }

            return response;
        }
    }
}
