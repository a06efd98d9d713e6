/// <summary>
/// Bit flags for file scanning: Checksum and Malware combine as 3.
/// </summary>
[Flags]
public enum FileScanningOptions
{
    None = 0,
    Checksum = 1 << 0,
    Malware = 1 << 1
}
