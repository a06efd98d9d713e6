using System.IO.Compression;
using System.Net.Http.Headers;

namespace LanvoTec.Handlers
{
    /// <summary>
    /// Compresses the body of each request and marks it with its Content-Encoding.
    /// </summary>
    public abstract class CompressionDelegatingHandler : DelegatingHandler
    {
        protected abstract string Encoding { get; }

        protected abstract Stream Compress(Stream output);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null && !request.Content.Headers.ContentEncoding.Any())
            {
                var compressed = new MemoryStream();
                await using (var compressor = Compress(compressed))
                {
                    await request.Content.CopyToAsync(compressor, cancellationToken);
                }

                var content = new ByteArrayContent(compressed.ToArray());
                foreach (var header in request.Content.Headers.Where(h => h.Key != "Content-Length"))
                {
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                content.Headers.ContentEncoding.Add(Encoding);
                request.Content = content;
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }

    public class GZipCompressionDelegatingHandler : CompressionDelegatingHandler
    {
        protected override string Encoding => "gzip";

        protected override Stream Compress(Stream output) => new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true);
    }

    public class BrotliCompressionDelegatingHandler : CompressionDelegatingHandler
    {
        protected override string Encoding => "br";

        protected override Stream Compress(Stream output) => new BrotliStream(output, CompressionLevel.Fastest, leaveOpen: true);
    }
}
