using System.Security.Cryptography;

namespace LanvoTec.Celestial.Client.Helpers;

public static class FileHashHelper
{
    /// <summary>
    /// The MD5 hash of a file as lowercase hex.
    /// </summary>
    public static string CalculateMD5(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }
}
