/*
 * Holds the fields parsed from a multifile header, including its extra bytes.
 */
namespace LorriNo.Move.MultiFile;

internal class MultiFileSignature
{
    public Format Format { get; set; }
    public byte Version { get; set; }
    public ushort ExtraLength { get; set; }
    public byte[] Extra { get; set; }
}
