namespace LanvoTec.Extensions
{
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Throws on a non-success status, with the server's error text as the message.
        /// </summary>
        public static async Task CheckForHttpErrors(this HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException(content, null, response.StatusCode);
            }
        }
    }
}
