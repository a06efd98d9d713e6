/*
 * Builds a string of the requested length. Each character is picked independently from the 62
 * letters and digits, optionally plus SpecialChars, using RandomNumberGenerator.GetInt32. A zero
 * or negative length gives an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace LanvoTec.Utils
{
    public static class PasswordGenerator
    {
        public const string ValidChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        public const string SpecialChars = "!@£$%^&*()#€";

        public static string GenerateRandomPassword(int length, bool useSpecialChars = false)
        {
            string chars = useSpecialChars
                ? ValidChars + SpecialChars
                : ValidChars;

            var stringBuilder = new StringBuilder();

            for (int i = 0; i < length; i++)
            {
                stringBuilder.Append(
                    chars[RandomNumberGenerator.GetInt32(chars.Length)]);
            }

            return stringBuilder.ToString();
        }
    }
}
