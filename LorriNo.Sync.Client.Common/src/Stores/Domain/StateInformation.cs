using LorriNo.DirectoryState.Common;

namespace LorriNo.Sync.Client.Stores.Domain
{
    /// <summary>
    /// Data object containing information about a specific state.
    /// </summary>
    public class StateInformation
    {
        /// <summary>
        /// Plain settable properties; nothing here checks that Revision, Status and State agree.
        /// </summary>
        public long Revision { get; set; }
        public RevisionsStatus Status { get; set; }
        public Guid DestinationId { get; set; }
        public IDirectoryState State { get; set; }
        public bool HasReconciledWithServer { get; set; }
    }
}
