/*
 * Holds one transfer configuration. NotMapped values exist only in memory and are not stored with
 * the rest. JSON attributes write enums as strings, rename the share location and skip
 * TransferRules. Equals compares a chosen subset of fields and treats the glob lists as sets with
 * matching counts. GetHashCode uses only Guid, which stays consistent with Equals because Guid is
 * one of the compared fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.Json.Serialization;
using LorriNo.Move.Client.Models.Enums;

namespace LorriNo.Move.Client.Models
{
    public class MoveConfig
    {
        public Guid Guid { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// The property name differs from its stored column name, IsDisabled.
        /// </summary>
        [Column("IsDisabled")]
        public bool Disabled { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        [NotMapped]
        public long PackageLimit { get; set; }
        [NotMapped]
        public int NumberOfFilesLimit { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LocationType SourceLocationType { get; set; }
        public bool IsSource { get; set; }
        public string Location { get; set; }
        public int HeartbeatFrequency { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public FileExistsAction FileExistsAction { get; set; }
        public int BufferSize { get; set; }
        public bool UseBackup { get; set; }
        public BackupLocation BackupLocation { get; set; }
        /// <summary>
        /// JSON reads and writes this under the name LocationWindowsShare rather than the property
        /// name.
        /// </summary>
        [JsonPropertyName("LocationWindowsShare")]
        public WindowsShareLocation WindowsShareLocation { get; set; }
        /// <summary>
        /// This is left out of JSON, yet Equals still compares it with ==.
        /// </summary>
        [JsonIgnore]
        public TransferRules TransferRules { get; set; }

        [JsonConverter(typeof(FileScanningOptionsEnumConverter))]
        public FileScanningOptions FileScanningOptions { get; set; }
        public bool SendDesktopNotification { get; set; }

        /// <summary>
        /// The backing field may be null, and the getter then returns an empty sequence. This lets
        /// Equals call Except and Count without null checks.
        /// </summary>
        private IEnumerable<string> _includeGlobs;
        [NotMapped]
        public IEnumerable<string> IncludeGlobs
        {
            get
            {
                return _includeGlobs ?? Enumerable.Empty<string>();
            }
            set { _includeGlobs = value; }
        }
        private IEnumerable<string> _excludeGlobs;
        [NotMapped]
        public IEnumerable<string> ExcludeGlobs
        {
            get
            {
                return _excludeGlobs ?? Enumerable.Empty<string>();
            }
            set { _excludeGlobs = value; }
        }
        /// <summary>
        /// Despite its name, this holds a TimeSpan, not a count of seconds.
        /// </summary>
        [NotMapped]
        public TimeSpan MinimumAgeInSeconds { get; set; }
        [NotMapped]
        public long? MaxFileSize { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is not MoveConfig other)
            {
                return false;
            }

            // A glob list matches when each entry of the other list occurs in this one and the
            // counts agree. For example, [a, b] equals [b, a], but [a] differs from [a, b] by
            // count. BackupLocation goes through its null-aware == operator. Name, Type,
            // NumberOfFilesLimit, HeartbeatFrequency, BufferSize and UseBackup play no part in
            // equality.
            return other.Location == Location && other.PackageLimit == PackageLimit &&
                   other.Disabled == Disabled && other.BackupLocation == BackupLocation &&
                   other.Guid == Guid && !other.ExcludeGlobs.Except(this.ExcludeGlobs).Any() &&
                   other.ExcludeGlobs.Count() == this.ExcludeGlobs.Count() &&
                   !other.IncludeGlobs.Except(this.IncludeGlobs).Any() &&
                   other.IncludeGlobs.Count() == this.IncludeGlobs.Count() &&
                   other.MinimumAgeInSeconds == MinimumAgeInSeconds &&
                   other.MaxFileSize == MaxFileSize &&
                   other.WindowsShareLocation == this.WindowsShareLocation &&
                   other.FileExistsAction == FileExistsAction &&
                   other.SourceLocationType == SourceLocationType &&
                   other.IsSource == IsSource &&
                   other.TransferRules == this.TransferRules &&
                   other.SendDesktopNotification == SendDesktopNotification;
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }
    }
}
