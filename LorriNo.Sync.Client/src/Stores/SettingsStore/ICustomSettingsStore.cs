namespace LorriNo.Sync.Client.Stores.SettingsStore;

/// <summary>
/// Tells the enum overload of ParseRead apart from the one for other parsable values.
/// </summary>
public struct EnumMarker;

public interface ICustomSettingsStore
{
    Tout ParseRead<Tout, TEnumSettingKey>(TEnumSettingKey key, EnumMarker b = default)
        where TEnumSettingKey : struct
        where Tout : struct, Enum;

    /// <summary>
    /// The stored value, else the key's default value, parsed; null when neither parses.
    /// </summary>
    Tout? ParseRead<Tout, TEnumSettingKey>(TEnumSettingKey key)
        where TEnumSettingKey : struct
        where Tout : struct, IParsable<Tout>;

    string Read<TEnumSettingKey>(TEnumSettingKey key) where TEnumSettingKey : struct;

    void Write<TEnumSettingKey>(TEnumSettingKey key, string value) where TEnumSettingKey : struct;

    void WriteEnum<TEnumSettingKey, TEnumSettingVal>(TEnumSettingKey key, TEnumSettingVal value)
        where TEnumSettingKey : struct
        where TEnumSettingVal : struct;
}
