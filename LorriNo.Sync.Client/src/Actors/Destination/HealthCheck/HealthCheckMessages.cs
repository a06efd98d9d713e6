/*
 * Immutable health-check messages: a request carrying the sync configuration, an empty success
 * reply, and a failure reply with error text.
 */
using Akka.Actor;
using LorriNo.Sync.Client.Common;

namespace LorriNo.Sync.Client.Actors.Destination.HealthCheck
{
    public static class HealthCheckMessages
    {
        public sealed record DoHealthCheck(ISyncConfiguration Configuration);
        public sealed record HealthCheckCompleted();
        public sealed record HealthCheckFailed(string Error);
    }
}
