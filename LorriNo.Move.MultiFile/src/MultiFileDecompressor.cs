using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.Move.MultiFile;

/// <summary>
/// Picks a codec from the stream's signature.
/// </summary>
public class MultiFileDecompressor
{
    /// <summary>
    /// Decompress a MultiFile-stream into multiple TempFiles. 
    ///
    /// The function will provide the encoded stream to the correct codec for the correct codec version,
    /// and will throw an exception if the MultiFile is of an unknown format or version.
    /// </summary>
    /// <param name="compressedStream"></param>
    /// <param name="tempFileDirectory"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="NotImplementedException"></exception>
    public static async Task<IEnumerable<TempFile>> DecompressToTempFile(
        Stream compressedStream,
        string tempFileDirectory,
        CancellationToken cancellationToken)
    {
        // The signature is read first, and the same stream is then passed to the codec without
        // being rewound.
        var signature = await MultiFileSigner.ReadSignatureAsync(compressedStream, cancellationToken);

        // Only GZip version 1 is accepted; any other format or version throws
        // NotImplementedException.
        switch (signature.Format)
        {
            case Format.GZip:
                switch (signature.Version)
                {
                    case 1:
                        return await Gzip.DecompressAsync(compressedStream, tempFileDirectory, cancellationToken);
                    default:
                        throw new NotImplementedException($"Version {signature.Version} of GZip is not supported.");
                }
            default:
                throw new NotImplementedException($"Format {signature.Format} is not supported.");
        }
    }
}
