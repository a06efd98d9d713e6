/*
 * Immutable record of a file's name, length and last write time in UTC, all set once in the
 * constructor.
 */
using System;

namespace LorriNo.FolderMonitor.FileSystem
{
    public class FileDescription
    {
        public FileDescription(string name, long length, DateTime lastWriteTimeUtc) {
            LastWriteTimeUtc = lastWriteTimeUtc;
            Length = length;
            Name = name;
        }

        public string Name { get; }
        public long Length { get; }
        public DateTime LastWriteTimeUtc { get; }
    }
}
