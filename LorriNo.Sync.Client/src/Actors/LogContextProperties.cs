namespace LorriNo.Sync.Client.Actors;

/// <summary>
/// Names of the log context properties every task actor adds.
/// </summary>
public static class LogContextProperties
{
    public const string ConfigurationId = "ConfigurationId";
    public const string ConfigurationName = "ConfigurationName";
}
