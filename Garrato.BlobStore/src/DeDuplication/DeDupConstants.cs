/*
 * Fixed parameters for a rolling polynomial hash over a 32-byte window, plus a helper that
 * precomputes the base raised to the window length modulo the prime.
 */
using System.Runtime.CompilerServices;

namespace Garrato.BlobStore.DeDuplication;

/// <summary>
/// Constants utilized by the de-duplication algorithm.
/// </summary>
public class DeDupConstants
{
    public const int WinSize = 32;

    public const int WinSizeMinus1 = WinSize - 1;

    public const ulong PrimeBase = 257;

    public const ulong PrimeMod = 1_000_000_007;

    public const ulong SeekChunkSize = (1024 * 10) - 2;

    public const int MinChunkSize = (WinSize * 64) - 2;

    public const ulong HashModulo = 8192;
        
    /// <summary>
    /// Calculates PrimeBase^N
    /// </summary>
    public static ulong ComputePowerN()
    {
        ulong powerN = 1;
        for (int i = 0; i < WinSize; i++)
        {
            // Reducing on every step keeps the product below PrimeMod times 257, so the ulong
            // cannot overflow; after 32 passes the result is 257^32 mod PrimeMod.
            powerN = powerN * PrimeBase % PrimeMod;
        }
        return powerN;
    }
}
