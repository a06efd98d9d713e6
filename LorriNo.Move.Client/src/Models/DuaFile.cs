/*
 * Tracks one file known to the client: its hash, name, path, size and modification time, its
 * unpacked and processed flags, and the Package it belongs to or failed in.
 */
using System;

namespace LorriNo.Move.Client.Models
{
    public class DuaFile
    {
        public int Id { get; set; }
        public string Hash { get; set; }
        public string Filename { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime ModificationTime { get; set; }
        public bool IsUnpacked { get; set; }
        public Package PartOfPackage { get; set; }
        public Package ErrorInPackage { get; set; }
        public Guid CloudFileId { get; set; }
        public bool Processed { get; set; }
    }
}
