using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LanvoTec.Utils
{
    /// <summary>
    /// Encrypts credentials as "enc:v1:" + Base64(nonce | ciphertext | tag) with AES-256-GCM. The key
    /// is derived from this machine's id, so every service on the machine can read what another
    /// wrote. Decrypt returns text without the prefix unchanged and refuses a text whose tag does
    /// not match.
    /// </summary>
    public static class CredentialEncryption
    {
        private const string Prefix = "enc:v1:";
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private static readonly Lazy<byte[]> Key = new(() => HKDF.DeriveKey(HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(GetMachineId()), 32, info: Encoding.UTF8.GetBytes("LanvoTec.CredentialEncryption.v1")));

        public static string Encrypt(string plainText)
        {
            if (plainText == null)
            {
                return null;
            }

            var plain = Encoding.UTF8.GetBytes(plainText);
            var output = new byte[NonceSize + plain.Length + TagSize];
            var nonce = output.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);

            using var aes = new AesGcm(Key.Value, TagSize);
            aes.Encrypt(nonce, plain, output.AsSpan(NonceSize, plain.Length), output.AsSpan(NonceSize + plain.Length));

            return Prefix + Convert.ToBase64String(output);
        }

        public static string Decrypt(string cipherText)
        {
            if (cipherText == null || !cipherText.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return cipherText;
            }

            var input = Convert.FromBase64String(cipherText.Substring(Prefix.Length));
            if (input.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("Encrypted text is too short.");
            }

            var plain = new byte[input.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key.Value, TagSize);
            aes.Decrypt(input.AsSpan(0, NonceSize), input.AsSpan(NonceSize, plain.Length), input.AsSpan(NonceSize + plain.Length), plain);

            return Encoding.UTF8.GetString(plain);
        }

        private static string GetMachineId()
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string machineGuid)
                {
                    return machineGuid;
                }
            }

            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    return File.ReadAllText(path).Trim();
                }
            }

            return Environment.MachineName;
        }
    }
}
