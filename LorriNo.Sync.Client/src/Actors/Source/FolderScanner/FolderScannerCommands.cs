/*
 * Records for a folder scan: a start request, a completion with differences and a flag for server
 * reconciliation, and an error reply.
 */
using System.Collections.Immutable;
using LorriNo.DirectoryState.Common.Operations.Diff;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Source.FolderScanner;

public static class FolderScannerCommands
{
	public sealed record StartScan(ISyncConfiguration Configuration);

	public sealed record FolderScanningComplete(
		ImmutableArray<IStateDiff> Differences, 
		bool HasReconciledWithServer 
	);

	public sealed record FolderScanFailed(string Error);
}
