/*
 * Describes a backup target that belongs to one MoveConfig through MoveConfigId. Equality compares
 * only Type, Location and WindowsShareLocation, so Id and the config link are ignored and two rows
 * with the same target compare equal.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using LorriNo.Move.Client.Models.Enums;

namespace LorriNo.Move.Client.Models
{
    public class BackupLocation
    {
        public int Id { get; set; }
        public LocationType Type { get; set; }
        public string Location { get; set; }
        public int MoveConfigId { get; set; }
        [ForeignKey("MoveConfigId")]
        public MoveConfig MoveConfig { get; set; }

        public WindowsShareLocation WindowsShareLocation { get; set; }
        public static bool operator ==(BackupLocation lhs, BackupLocation rhs)
        {
            // A non-null left side defers to Equals, which returns false for a null right side.
            // Two nulls are equal, and a null left side equals only a null right side.
            if (lhs is not null)
                return lhs.Equals(rhs);
            else
                return rhs is null;
        }
        public static bool operator !=(BackupLocation lhs, BackupLocation rhs) => !(lhs == rhs);

        public override bool Equals(object obj)
        {
            if (!(obj is BackupLocation otherConfig))
                return false;

            // Location uses ordinal, case-sensitive string ==. WindowsShareLocation uses whatever
            // == that type defines.
            return otherConfig.Type == Type && otherConfig.Location == Location
                && otherConfig.WindowsShareLocation == WindowsShareLocation;
        }

        /// <summary>
        /// A null Location or WindowsShareLocation contributes zero, since Equals accepts null
        /// for both.
        /// </summary>
        public override int GetHashCode()
        {
            var hashType = Type.GetHashCode();
            var hashLocation = Location?.GetHashCode() ?? 0;
            var hashWindowsShareLocation = WindowsShareLocation?.GetHashCode() ?? 0;

            var result = hashType ^ hashLocation ^ hashWindowsShareLocation;

            return result;
        }
    }
}
