/*
 * Reads, appends, copies, deletes and lists chunk container files on disk. Reads pull a
 * fixed-length chunk from an offset into pooled memory and return it in a MemoryBuffer, and
 * appends report the offset where the new bytes start. Read and write failures come back as OneOf
 * results rather than exceptions. A short read is treated as a broken container: the file is
 * deleted. Only GetChunk, GetChunkAsync and Delete pass paths through RewritePath, so the other
 * methods use the path exactly as given.
 */
using System.Buffers;
using System.ComponentModel;
using Garrato.BlobStore.Exceptions;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using OneOf;
using OneOf.Types;

namespace Garrato.BlobStore.Persistence.Sqlite.Services;

/// <summary>
/// ListFiles fills only Path and LastWriteTimeUtc, so CreationTimeUtc keeps its default value
/// there.
/// </summary>
public class FileProperties
{
    public string Path { get; set; } = string.Empty;
    public DateTime LastWriteTimeUtc { get; set; }
    public DateTime CreationTimeUtc { get; set; }
}

public class FileService : IFileService
{
    public OneOf<MemoryBuffer, Exception> GetChunk(string path, long offset, int length)
    {
        IMemoryOwner<byte>? memory = null;
        // The path is rewritten before the existence check, so the check and the open use the same
        // form of the path.
        path = RewritePath(path);
        try
        {
            if (!File.Exists(path))
                return new ChunkContainerFileNotFoundException(path);
            
            // FileShare.ReadWrite lets this read open the file while a writer holds it open for
            // append, since InternalWrite shares it for reading.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 32768);
            stream.Seek(offset, SeekOrigin.Begin);
            // Rent may return a block larger than length, so the span is sliced to length and
            // MemoryBuffer is given the real length.
            memory = MemoryPool<byte>.Shared.Rent(length);
            // A single Read is used, and a count below length is treated as failure: a 100-byte
            // file read at offset 90 for 20 bytes gives 10.
            var read = stream.Read(memory.Memory.Span[..length]);

            if (read != length)
            {
                // The stream is closed before Delete so its own handle cannot keep the file open;
                // the later using dispose is then a second, harmless call.
                memory.Dispose();
                stream.Dispose();
                try
                {
                    Delete(path);
                    return new ChunkContainerFileNotFoundException(
                        $"Failed to read the requested length from '{path}' at offset {offset}. Expected {length} but got {read}. Container file deleted.");
                }
                catch
                {
                    return new ChunkContainerFileNotFoundException(
                        $"Failed to read the requested length from '{path}' at offset {offset}. Expected {length} but got {read}. Container file could not be deleted.");
                }
            }

            // The rented memory is not disposed on this path; its owner is handed to the returned
            // MemoryBuffer.
            return new MemoryBuffer(memory, length);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // memory is still null if the exception came before Rent, hence the null-conditional
            // dispose.
            memory?.Dispose();
            return new ChunkContainerFileNotFoundException(ex.Message);
        }
        catch (Exception ex)
        {
            memory?.Dispose();
            return ex;
        }
    }

    /// <summary>
    /// Async twin of GetChunk with the same checks, short-read deletion and memory handling, using
    /// ReadAsync and DisposeAsync.
    /// </summary>
    public async Task<OneOf<MemoryBuffer, Exception>> GetChunkAsync(string path, long offset, int length)
    {
        IMemoryOwner<byte>? memory = null;
        path = RewritePath(path);
        try
        {
            if (!File.Exists(path))
                return new ChunkContainerFileNotFoundException(path);
            
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 32768);
            stream.Seek(offset, SeekOrigin.Begin);
            memory = MemoryPool<byte>.Shared.Rent(length);
            var read = await stream.ReadAsync(memory.Memory[..length]);

            if (read != length)
            {
                memory.Dispose();
                await stream.DisposeAsync();
                try
                {
                    Delete(path);
                    return new ChunkContainerFileNotFoundException(
                        $"Failed to read the requested length from '{path}' at offset {offset}. Expected {length} but got {read}. Container file deleted.");
                }
                catch
                {
                    return new ChunkContainerFileNotFoundException(
                        $"Failed to read the requested length from '{path}' at offset {offset}. Expected {length} but got {read}. Container file could not be deleted.");
                }
            }

            return new MemoryBuffer(memory, length);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            memory?.Dispose();
            return new ChunkContainerFileNotFoundException(ex.Message);
        }
        catch (Exception ex)
        {
            memory?.Dispose();
            return ex;
        }
    }
    
    /// <summary>
    /// On Unix, ".\\data\\c1.bin" becomes "./data/c1.bin" and then "data/c1.bin". On other
    /// platforms the path is returned unchanged.
    /// </summary>
    private static string RewritePath(string path)
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            path = path.Replace('\\', '/');
            if (path.StartsWith("./"))
                path = path[2..];
        }
        return path;
    } 

    /// <summary>
    /// The write is retried once, only when the folder is missing. Any other failure, or a second
    /// failure, becomes an Error holding the message.
    /// </summary>
    public OneOf<long, Error<string>> WriteChunk(string path, ReadOnlyMemory<byte> data)
    {
        try
        {
            return InternalWrite(path, data);
        }
        catch (DirectoryNotFoundException)
        {
            //Try and create the directory recursively, for the folder. The file itself will be created by the file stream append. Folders only.
            try
            {
                // Only the parent folder is created here; FileMode.Append in InternalWrite creates
                // the file itself.
                CreateDirectory(path);
                return InternalWrite(path, data);
            }
            catch (Exception ex)
            {
                return new Error<string>(ex.Message);
            }
        }
        catch (Exception ex)
        {
            return new Error<string>(ex.Message);
        }
    }

    private static void CreateDirectory(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);
    }

    private static OneOf<long, Error<string>> InternalWrite(string path, ReadOnlyMemory<byte> data)
    {
        // Append mode puts Position at the end of the file, so the offset returned is the length
        // before writing. For a 4096-byte file and 100 new bytes, it returns 4096 and the file
        // grows to 4196.
        using var fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        var offset = fileStream.Position;
        fileStream.Write(data.Span);
        return offset;
    }

    public OneOf<Success, Error<string>> EnsureFolderExists(string path)
    {
        try
        {
            // A null directory name falls back to an empty string. Any exception from building or
            // creating the folder is returned as an Error.
            var directoryInfo = new DirectoryInfo(Path.GetDirectoryName(path) ?? string.Empty);
            if (!directoryInfo.Exists)
            {
                directoryInfo.Create();
            }
            return new Success();
        }
        catch (Exception ex)
        {
            return new Error<string>(ex.Message);
        }
        
    }

    /// <summary>
    /// Returns -1 when no root can be found for the full path or the drive is not ready, otherwise
    /// the free bytes for the current user.
    /// </summary>
    public long CheckAvailableFreeSpace(string filePath)
    {
        var path = Path.GetPathRoot(Path.GetFullPath(filePath));
        if (string.IsNullOrEmpty(path))
            return -1;

        var driveInfo = new DriveInfo(path);
        if (!driveInfo.IsReady)
            return -1;
        
        return driveInfo.AvailableFreeSpace;
    }

    public void Copy(string fromFilePath, string toFilePath)
    {
        // File.Copy without an overwrite flag throws if toFilePath already exists.
        File.Copy(fromFilePath, toFilePath);
    }
    
     /// <summary>
     ///     This here is an optimization for the TruncateBelow operation. Instead of copying the entire file to the new
     ///     file, we stream data part by part, omitting the parts that are no longer needed.
     /// </summary>
     /// <param name="sourceFilePath"></param>
     /// <param name="destFilePath"></param>
     /// <param name="partsToOmmit"></param>
     /// <exception cref="FileNotFoundException"></exception>
     public void CopyWithoutParts(string sourceFilePath, string destFilePath, IList<ChunkPositionDto> partsToOmmit)
    {
        if (!File.Exists(sourceFilePath))
            throw new FileNotFoundException("Source file not found.", sourceFilePath);
        
        // A single 10 MiB pooled buffer is shared by every CopyPart call and is returned to the
        // pool even if copying throws.
        var buffer = ArrayPool<byte>.Shared.Rent(10 * 1024 * 1024);

        try
        {
            using var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);
            using var destStream = new FileStream(destFilePath, FileMode.Create, FileAccess.Write);

            // Each step copies the gap from the current position up to the part, then seeks past
            // the part. Take a 500-byte file, omitting (100,50) and (300,20). Bytes 0–99 are
            // copied, 150–299 are copied, and the position ends at 320. If parts overlap, a gap is
            // negative and nothing is copied for it.
            foreach (var part in partsToOmmit.OrderBy(c => c.Offset))
            {
                CopyPart(sourceStream, destStream, part.Offset - sourceStream.Position, buffer);
                sourceStream.Seek(part.Length, SeekOrigin.Current);
            }
            // The file length only serves as an upper bound; CopyPart stops at end of file, so the
            // remaining 180 bytes in the example are copied.
            CopyPart(sourceStream, destStream, sourceStream.Length, buffer);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
    
    /// <summary>
    /// Copies at most bytesToCopy bytes in buffer-sized reads. It stops early at end of file, and a
    /// zero or negative count copies nothing.
    /// </summary>
    private void CopyPart(FileStream sourceStream, FileStream destStream, long bytesToCopy, byte[] buffer)
    {
        while (bytesToCopy > 0)
        {
            var bytesRead = sourceStream.Read(buffer, 0, (int)Math.Min(buffer.Length, bytesToCopy));
            if (bytesRead == 0)
                break; // Reached the end of the source file

            destStream.Write(buffer, 0, bytesRead);
            bytesToCopy -= bytesRead;
        }
    }

    public void Create(string filePath)
    {
        // File.Create truncates an existing file to empty; disposing releases the handle at once.
        File.Create(filePath).Dispose();
    }
    
    /// <summary>
    /// The path is rewritten before the check, and a missing file is silently ignored.
    /// </summary>
    public void Delete(string filePath)
    {
        filePath = RewritePath(filePath);
        if (File.Exists(filePath))
            File.Delete(filePath);
    }

    public bool FileExists(string filePath)
    {
        return File.Exists(filePath);        
    }

    /// <summary>
    /// Lazy iterator: nothing touches the disk until enumeration, and a missing folder yields an
    /// empty sequence.
    /// </summary>
    public IEnumerable<FileProperties> ListFiles(string path, string pattern, bool includeSubdirectories = true)
    {
        if (!Directory.Exists(path))
            yield break;
        
        var searchOption = includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        DateTime? lastWriteTimeUtc = default;
        foreach (var file in Directory.EnumerateFiles(path, pattern, searchOption))
        {
            // Reset for each file so a failed lookup cannot reuse the previous file's timestamp.
            lastWriteTimeUtc = null;
            try
            {
                // Any exception here leaves the value null, and that file is skipped instead of
                // ending the enumeration.
                lastWriteTimeUtc = File.GetLastWriteTimeUtc(file);
            }
            catch
            {
            }

            if (lastWriteTimeUtc is null)
                continue;
            
            yield return new FileProperties
            {
                LastWriteTimeUtc = lastWriteTimeUtc.Value,
                Path = file,
            };
        }
    }
}
