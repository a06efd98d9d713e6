/*
 * Declares file operations as an interface with no logic of its own. Reads, folder creation and
 * writes report failure through OneOf result values, while the remaining members use plain return
 * types or none.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Garrato.BlobStore.Persistence.Sqlite.Providers;
using OneOf;
using OneOf.Types;

namespace Garrato.BlobStore.Persistence.Sqlite.Services
{
    public interface IFileService
    {
        /// <summary>
        /// Returns either a MemoryBuffer or the Exception that occurred; the offset is a long but
        /// the length is an int.
        /// </summary>
        OneOf<MemoryBuffer, System.Exception> GetChunk(string path, long offset, int length);
        OneOf<Success, Error<string>> EnsureFolderExists(string path);

        /// <summary>
        /// Yields a long on success, or an Error carrying a string.
        /// </summary>
        OneOf<long, Error<string>> WriteChunk(string path, System.ReadOnlyMemory<byte> data);

        long CheckAvailableFreeSpace(string sourceFilePath);
        void Copy(string fromFilePath, string toFilePath);
        void CopyWithoutParts(string sourceFilePath, string destFilePath, IList<ChunkPositionDto> partsToOmmit);
        void Create(string filePath);
        void Delete(string sourceFilePath);
        bool FileExists(string filePath);
        IEnumerable<FileProperties> ListFiles(string path, string pattern, bool includeSubdirectories);
        /// <summary>
        /// Asynchronous counterpart of GetChunk, with the same parameters and result union.
        /// </summary>
        Task<OneOf<MemoryBuffer, System.Exception>> GetChunkAsync(string path, long offset, int length);
    }
}
