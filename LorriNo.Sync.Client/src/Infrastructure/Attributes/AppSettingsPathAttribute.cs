/*
 * Marks a field with a single settings path string given through its constructor.
 */
namespace LorriNo.Sync.Client.Infrastructure.Attributes;

[AttributeUsage(AttributeTargets.Field)]
public class AppSettingsPathAttribute : Attribute
{
    public string SettingsPath { get; internal set; }

    public AppSettingsPathAttribute(string path)
    {
        SettingsPath = path;
    }
}
