/*
 * Turns a received websocket frame into either a silent return or a thrown exception.
 * EnsureSuccessfulConnection runs the frame through a fixed chain of private predicates, and the
 * first one that matches picks the exception type and message. Most predicates need ProtocolError
 * plus one description string, and two need InternalServerError. Nothing is stored between calls,
 * and each call reads only the result it is given.
 */
using System;
using System.Net.WebSockets;
using LorriNo.Move.Client.Services.MoveServer.Exceptions;

namespace LorriNo.Move.Client.Services
{
    /// <summary>
    /// Maps a close frame from the move server to a typed exception, keyed on the close status plus
    /// its description text.
    /// </summary>
    public static class WebSocketStatusDescription
    {
        /// <summary>
        /// Returns nothing on success, so callers see failure only as an exception. For example,
        /// ProtocolError with "offset" misses the five checks before it and throws
        /// ArgumentException "Offset was not provided".
        /// </summary>
        public static void EnsureSuccessfulConnection(this WebSocketReceiveResult res)
        {
            // A normal closure or a frame that carries no close status is treated as success and
            // throws nothing.
            if (res.CloseStatus == WebSocketCloseStatus.NormalClosure) return;
            // In .NET, data frames of type Text or Binary carry a null CloseStatus, so ordinary
            // messages return here without their description being read.
            if (res.CloseStatus == null) return;

            // Each check matches one exact, case-sensitive description, so the order only matters
            // for the two InternalServerError checks below.
            if (CheckIfAuthFailed(res))
                throw new MoveServerAuthorizationException("Invalid token supplied to the move server");
            // A token rejected for this package throws ArgumentException, not the authorization
            // exception, so a handler that catches only MoveServerAuthorizationException will not
            // see it.
            if (CheckIfClaimFailed(res))
                throw new ArgumentException("The token is not valid for requesting this package");
            if (CheckIfPackageRequestFailed(res))
                throw new ArgumentException("The package id is not valid");
            if (CheckIfProtocolNotExists(res))
                throw new ArgumentException("Protocol not supplied");
            if (CheckIfProtocolNotSupported(res))
                throw new ArgumentException("Not a valid protocol");
            // A missing offset throws ArgumentException, while a wrong one ("invalidoffset")
            // throws InvalidOffsetException further down, so callers can tell the two cases apart
            // by type.
            if (CheckIfOffsetNotExists(res))
                throw new ArgumentException("Offset was not provided");
            if (CheckIfContentLengthNotExists(res))
                throw new ArgumentException("Content length was not provided");
            if (CheckIfMetaDataFailed(res))
                throw new ArgumentException("No metadata exists for this package");
            if (CheckIfPackageNotExists(res))
                throw new ArgumentException("The requested package does not exist");
            // Must run before the general internal-error check, which would otherwise claim the
            // "scanningformalware" frame as a plain server failure.
            if (IsScanningForMalware(res))
                throw new MalwareScanException("The package is being scanned for malware.");
            // Matches any InternalServerError left after the malware check, whatever its
            // description. The description is copied into the message and may be empty if the
            // server sent none.
            if (CheckForInteralServerError(res))
                throw new MoveServerException($"Move server failed with message {res.CloseStatusDescription}");
            if (CheckIfNotValidOffset(res))
                throw new InvalidOffsetException("An invalid offset was provided");
            if (CheckIfHashValidationFailed(res))
                throw new HashValidationException("Mismatch between hash of file on source and server.");
            // Any status not matched above, including ProtocolError with an unknown description,
            // ends here.
            throw new MoveServerException($"Move server error {res.CloseStatusDescription}");
        }
        
        /// <summary>
        /// These predicates are private extension methods and are called only from
        /// EnsureSuccessfulConnection. Each one uses string ==, which is an ordinal, case-sensitive
        /// comparison.
        /// </summary>
        private static bool CheckIfAuthFailed(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "auth";
        }
        
        private static bool CheckIfClaimFailed(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "sub";
        }
        
        private static bool CheckIfPackageRequestFailed(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "packageid";
        }

        private static bool CheckIfProtocolNotExists(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "protocol";
        }

        private static bool CheckIfProtocolNotSupported(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "notsupported";
        }

        private static bool CheckIfOffsetNotExists(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "offset";
        }

        private static bool CheckIfContentLengthNotExists(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "contentlength";
        }

        private static bool CheckIfMetaDataFailed(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "metadata";
        }

        private static bool CheckIfPackageNotExists(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "filedoesnotexist";
        }

        private static bool CheckIfNotValidOffset(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "invalidoffset";
        }

        /// <summary>
        /// This is the only predicate that ignores the description. That is why it would also match
        /// the malware-scan frame if it ran first.
        /// </summary>
        private static bool CheckForInteralServerError(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.InternalServerError;
        }

        private static bool CheckIfHashValidationFailed(this WebSocketReceiveResult res)
        {
            return res.CloseStatus == WebSocketCloseStatus.ProtocolError && res.CloseStatusDescription == "hash";
        }

        /// <summary>
        /// Public so callers can test for a pending scan without going through the throwing path.
        /// </summary>
        public static bool IsScanningForMalware(this WebSocketReceiveResult res)
        {
            // A null or different description returns false, so an InternalServerError with no
            // text reaches the general MoveServerException instead.
            return res.CloseStatus == WebSocketCloseStatus.InternalServerError && res.CloseStatusDescription == "scanningformalware";
        }
    }
}
