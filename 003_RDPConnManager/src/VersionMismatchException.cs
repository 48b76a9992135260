using System;

namespace RDPConnManager {
    /// <summary>Raised when client and server versions are not compatible.</summary>
    public sealed class VersionMismatchException : Exception {
        /// <summary>
        /// serverSaysUpgradeClient defaults to false, so callers must set it explicitly to mark the client
        /// side as outdated.
        /// </summary>
        public VersionMismatchException(string message, bool serverSaysUpgradeClient = false) : base(message) {
            ClientTooOld = serverSaysUpgradeClient;
        }

        public bool ClientTooOld { get; }
    }
}
