/*
 * Represents a transfer package identified by its Guid. Both equality and the hash use only Guid,
 * so Id, LorriNoId and the other fields are ignored. Files and ErrorFiles are two DuaFile
 * collections, told apart by InverseProperty to PartOfPackage and ErrorInPackage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace LorriNo.Move.Client.Models
{
    public class Package : IEquatable<Package>
    {
        public int Id { get; set; }
        public Guid Guid { get; set; }
        public Guid LorriNoId { get; set; }
        public DateTime Timestamp { get; set; }
        public bool FinishedUploadingMetadata { get; set; }
        [InverseProperty("PartOfPackage")]
        public IEnumerable<DuaFile> Files { get; set; }
        [InverseProperty("ErrorInPackage")]
        public IEnumerable<DuaFile> ErrorFiles { get; set; }
        public Acknowledge Acknowledged { get; set; }
        public bool FinishedDownloading { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is not Package other)
            {
                return false;
            }

            return Equals(other);
        }

        /// <summary>
        /// Passing null throws NullReferenceException, because other.Guid is read without a check.
        /// The object overload screens out null before calling this one.
        /// </summary>
        public bool Equals(Package other)
        {
            return other.Guid == Guid;
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }
    }
}
