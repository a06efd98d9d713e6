using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.Move.MultiFile;

/// <summary>
/// Static class containing functions to compress / decompress using GZip-format
/// </summary>
public static class Gzip
{
    /// <summary>
    /// Compress all files provided as a list of streams to a TempFile
    /// </summary>
    /// <param name="streams">List of streams - these streams will be "consumed" and Disposed during the Compress operation</param>
    /// <param name="tempFileDirectory">The temp directory that the tempFile will be created in</param>
    /// <param name="cancellationToken"></param>
    /// <returns>A new TempFile with the compressed content</returns>
    public static async Task<TempFile> CompressAsync(
        IEnumerable<Stream> streams,
        string tempFileDirectory,
        CancellationToken cancellationToken)
    {
        var multiFileBuilder = new MultiFileBuilder();
        multiFileBuilder.Add(streams);

        using var multiFile = multiFileBuilder.Build();
        return await CompressAsync(multiFile, tempFileDirectory, cancellationToken);
    }

    /// <summary>
    /// Compress all files provided in a MultiFile to a TempFile
    /// </summary>
    /// <param name="multiFile">List of files - this MultiFile will be "consumed" and Disposed during the Compress operation</param>
    /// <param name="tempFileDirectory">The temp directory that the tempFile will be created in</param>
    /// <param name="cancellationToken"></param>
    /// <returns>A new TempFile with the compressed content</returns>
    private static async Task<TempFile> CompressAsync(
        MultiFile multiFile,
        string tempFileDirectory,
        CancellationToken cancellationToken)
    {
        var tempFile = new TempFile(tempFileDirectory);

        var output = tempFile.GetTempFileStream();

        await MultiFileSigner.WriteSignatureAsync(output, Format.GZip, 1, cancellationToken);

        var compressedStream = new GZipStream(output, CompressionLevel.Optimal, true);
        try
        {
            await MultiFileSerializer.EncodeAsync(compressedStream, multiFile, cancellationToken);
        }
        finally
        {
            if (compressedStream != null)
            {
                await compressedStream.DisposeAsync();
            }
        }

        output.Seek(0, SeekOrigin.Begin);

        return tempFile;
    }

    /// <summary>
    /// Decompresses a compressed MultiFile stream to the given tempFile.
    /// </summary>
    /// <param name="compressedStream">The compressed stream</param>
    /// <param name="tempFileDirectory">The temp directory that the tempFile will be created in</param>
    /// <param name="cancellationToken"></param>
    /// <returns>The new tempFiles, containing the decompressed files</returns>
    internal static async Task<IEnumerable<TempFile>> DecompressAsync(
        Stream compressedStream,
        string tempFileDirectory,
        CancellationToken cancellationToken)
    {
        // Make a GZipStream that wraps the compressed stream
        var uncompressedStream = new GZipStream(compressedStream, CompressionMode.Decompress);
        try
        {
            var files = await MultiFileSerializer.DecodeAsync(uncompressedStream, tempFileDirectory, cancellationToken);

            // reset position on the streams
            foreach (var file in files)
            {
                file.GetTempFileStream().Position = 0;
            }
            return files;
        }
        finally
        {
            await uncompressedStream.DisposeAsync();
        }
    }
}
