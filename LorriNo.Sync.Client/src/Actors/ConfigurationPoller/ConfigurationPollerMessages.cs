namespace LorriNo.Sync.Client.Actors.ConfigurationPoller
{
    /// <summary>
    /// Message types for ConfigurationPollerActor; PollConfiguration is sent only by its periodic
    /// timer.
    /// </summary>
    public sealed class ConfigurationPollerMessages
    {
        /// <summary>
        /// Indicates that the Actor should poll for configuration
        /// </summary>
        public sealed record PollConfiguration;
    }
}
