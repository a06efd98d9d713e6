/*
 * Marks a field with a single settings file path string given through its constructor.
 */
namespace LorriNo.Sync.Client.Infrastructure.Attributes;

[AttributeUsage(AttributeTargets.Field)]
public class SettingsFilePathAttribute : Attribute
{
    public string FilePath { get; internal set; }

    public SettingsFilePathAttribute(string filePath)
    {
        FilePath = filePath;
    }
}
