/*
 * Content formats a multifile header can name, stored as one byte.
 */
namespace LorriNo.Move.MultiFile;

public enum Format
{
    GZip = 1,
}
