/*
 * Declares a generic settings store with synchronous keyed reads and writes.
 */
namespace LorriNo.Sync.Client.Stores;

/// <summary>
/// K is contravariant, so a store for base-type keys also accepts derived keys.
/// </summary>
public interface ISettingsStore<in K, V>
{
    V ReadSetting(K key);

    void WriteSetting(K key, V value);
}
