using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LorriNo.Move.MultiFile;

/// <summary>
/// This class is responsible for the signature part of a MultiFile archive
/// </summary>
internal static class MultiFileSigner
{
    /// <summary>
    /// Writes the signature to the file-stream.
    ///
    /// The signature is a fixed size, and is always of the form:
    ///
    /// 'dmf' -> This indicates 'Garrato multifile'
    /// [format] -> One byte indicating the format of the following content. Cannot be larger than 255.
    /// [version] -> One byte indicating the 'minor' version of the format
    /// [extraSize] -> A one-short, indicating the number of bytes of 'extra' information.
    /// [extra] -> 'extraSize' bytes of information
    /// </summary>
    /// <param name="fileStream"></param>
    /// <param name="format"></param>
    /// <param name="version"></param>
    /// <returns></returns>
    public static async Task WriteSignatureAsync(Stream fileStream, Format format, byte version, CancellationToken cancellationToken)
    {
        await WriteSignatureAsync(fileStream, format, version, (ushort)0, Array.Empty<byte>(), cancellationToken);
    }

    /// <summary>
    /// Writes the signature to the file-stream.
    /// 
    /// This function adds extra bytes that can mean anything that is required for the format
    /// </summary>
    /// <param name="fileStream"></param>
    /// <param name="format"></param>
    /// <param name="version"></param>
    /// <param name="extraSize">Indicates the size of the extra bytes in the byte stream</param>
    /// <param name="extra">The buffer containing the extra bytes</param>
    /// <param name="cancellationToken"></param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public static async Task WriteSignatureAsync(Stream fileStream, Format format, byte version, ushort extraSize, byte[] extra, CancellationToken cancellationToken)
    {
        if ((int)format > byte.MaxValue)
            throw new ArgumentOutOfRangeException("Cannot use a format that is larger than 1 byte");

        if (extraSize > extra.Length)
            throw new ArgumentException("Extra cannot be longer than extraSize");

        var magicHeader = Encoding.ASCII.GetBytes("dmf");
        var formatAndVersion = new byte[] { (byte)format, version };
        var extraSizeBytes = BitConverter.GetBytes(extraSize);

        var capacity =
            magicHeader.Length +
            formatAndVersion.Length +
            sizeof(ushort) +
            extraSize;

        var headerBuffer = new byte[capacity];
        var offset = 0;

        magicHeader.CopyTo(headerBuffer, offset);
        offset += magicHeader.Length;

        formatAndVersion.CopyTo(headerBuffer, offset);
        offset += formatAndVersion.Length;

        Array.Copy(extraSizeBytes, 0, headerBuffer, offset, sizeof(ushort));
        offset += sizeof(ushort);

        Array.Copy(extra, 0, headerBuffer, offset, extraSize);

        await fileStream.WriteAsync(headerBuffer, cancellationToken);
    }

    public static async Task<MultiFileSignature> ReadSignatureAsync(Stream fileStream, CancellationToken cancellationToken)
    {
        var buffer = new byte[7];

        var bytesReadSoFar = 0;
        do
        {
            int bytesRead = await fileStream.ReadAsync(buffer, bytesReadSoFar, 7 - bytesReadSoFar, cancellationToken);
            if (bytesRead == 0)
            {
                throw new ArgumentException("Not a valid Garrato multifile.");
            }

            bytesReadSoFar += bytesRead;
        } while (bytesReadSoFar < 7);

        var span = buffer.AsSpan();

        if (Encoding.ASCII.GetString(span.Slice(0, 3)) != "dmf")
        {
            throw new ArgumentException("Stream is not a Garrato multifile.");
        }

        var signature = new MultiFileSignature
        {
            Format = (Format)span[3],
            Version = span[4],
            ExtraLength = BitConverter.ToUInt16(span.Slice(5, 2))
        };

        var extraBuffer = new byte[signature.ExtraLength];

        bytesReadSoFar = 0;
        do
        {
            var bytesRead = await fileStream.ReadAsync(extraBuffer, bytesReadSoFar, signature.ExtraLength - bytesReadSoFar, cancellationToken);

            if (bytesRead == 0)
                break;

            bytesReadSoFar += bytesRead;
        } while (bytesReadSoFar < signature.ExtraLength);

        if (bytesReadSoFar < signature.ExtraLength)
        {
            throw new ArgumentException("The length of the extra information is invalid for the Garrato multifile");
        }

        signature.Extra = extraBuffer;

        return signature;
    }
}
