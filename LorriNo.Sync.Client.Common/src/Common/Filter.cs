namespace LorriNo.Sync.Client.Common;

/// <summary>
/// Globs selecting the files of a task, relative to its location.
/// </summary>
public class Filter
{
    public string[] IncludeGlobs { get; set; } = [];

    public string[] ExcludeGlobs { get; set; } = [];
}
