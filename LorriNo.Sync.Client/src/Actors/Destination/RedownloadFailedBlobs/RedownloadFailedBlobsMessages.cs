/*
 * Immutable messages asking for the listed blob-store file ids to be downloaded again, with
 * empty-completion and error-text failure replies.
 */
using System;
using Akka.Actor;
using LorriNo.Sync.Client.Common;
using System.Collections.Immutable;

namespace LorriNo.Sync.Client.Actors.Destination.RedownloadFailedBlobs;

public static class RedownloadFailedBlobsMessages
{
    /// <summary>
    /// ReplyTo carries the reply destination inside the message, independent of the Akka sender of
    /// the message.
    /// </summary>
    public sealed record RedownloadFailedBlobs(ISyncConfiguration Configuration, ImmutableArray<Guid> FailedBlobStoreFileIds, IActorRef ReplyTo);
    public sealed record RedownloadFailedBlobsComplete();
    public sealed record RedownloadFailedBlobsFailed(string Error);
}
