using System.Net;

namespace LanvoTec.Handlers
{
    public static class HttpClientHandlers
    {
        /// <summary>
        /// A primary handler that asks for and unpacks gzip, deflate and brotli responses.
        /// </summary>
        public static HttpMessageHandler CompressionHandler()
        {
            return new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All };
        }
    }
}
