using SMBLibrary;
using System;

namespace LanvoTec.IO.FileSystem.Samba
{
    public class Samba2Exception : Exception
    {
        public Samba2Exception(NTStatus status, string message) : base(message)
        {
            Status = status;
        }

        public NTStatus Status { get; }

        public string GetFormattedMessage(bool dumpErrorDetails = true)
        {
            return dumpErrorDetails
                ? $"{Message}: {Status} (0x{(uint)Status:X8})"
                : $"{Message}: {Status}";
        }

        internal static void ThrowIfFailed(NTStatus status, string message)
        {
            if (status != NTStatus.STATUS_SUCCESS)
                throw new Samba2Exception(status, message);
        }
    }
}
