/*
 * Enumerates the file scanning modes: none, checksum or malware.
 */
namespace LorriNo.Sync.Client.Stores.Domain;

public enum FileScanningOptions
{
    None = 0,
    Checksum = 1,
    Malware = 2
}
