using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure.Utils;
using LanvoTec.Client.API.Repositories;
using LanvoTec.Services.DigitalPlaformClient.Dto;
using Microsoft.Extensions.Logging;

namespace LanvoTec.Client.API.Services.Cryptography
{
    /// <summary>
    /// Encrypts to the newest rotating key: an ML-KEM-768 encapsulation gives the AES-256-GCM key.
    /// The encrypted message is the Base64 of key id (16 bytes), encapsulation, nonce (12), tag
    /// (16) and cipher text; any key the installation still holds decrypts it.
    /// </summary>
    public class CryptographyService : ICryptographyService
    {
        private const int KeyIdLength = 16;
        private const int EncapsulationLength = 1088;
        private const int NonceLength = 12;
        private const int TagLength = 16;

        private readonly InstallationRepository _installationRepository;
        private readonly ILogger<CryptographyService> _logger;

        public CryptographyService(InstallationRepository installationRepository, ILogger<CryptographyService> logger)
        {
            _installationRepository = installationRepository;
            _logger = logger;
        }

        public async Task<(bool IsValid, EncryptedMessageDto? EncryptedMessage)> EncryptMessage(MessageDto messageDto)
        {
            var rotatingKey = await _installationRepository.GetLatestRotatingKey();
            if (rotatingKey == null || messageDto.Message == null)
            {
                _logger.LogWarning("Encryption failed: no rotating key or no message.");
                return (false, null);
            }

            var (encapsulation, secret) = CryptographyUtils.Encapsulate(rotatingKey.PublicKey);
            var plainText = Encoding.UTF8.GetBytes(messageDto.Message);
            var nonce = RandomNumberGenerator.GetBytes(NonceLength);
            var tag = new byte[TagLength];
            var cipherText = new byte[plainText.Length];
            using (var aes = new AesGcm(secret, TagLength))
            {
                aes.Encrypt(nonce, plainText, cipherText, tag);
            }

            var encrypted = rotatingKey.Id.ToByteArray().Concat(encapsulation).Concat(nonce).Concat(tag).Concat(cipherText).ToArray();
            return (true, new EncryptedMessageDto { EncryptedMessage = Convert.ToBase64String(encrypted) });
        }

        public async Task<(bool IsValid, MessageDto? Message)> DecryptMessage(EncryptedMessageDto encryptedMessageDto)
        {
            try
            {
                var encrypted = Convert.FromBase64String(encryptedMessageDto.EncryptedMessage);
                var keyId = new Guid(encrypted.AsSpan(0, KeyIdLength));
                var installation = await _installationRepository.GetInstallation();
                var rotatingKey = installation?.RotatingKeys.SingleOrDefault(k => k.Id == keyId);
                if (rotatingKey == null)
                {
                    _logger.LogWarning("Decryption failed: unknown key {keyId}.", keyId);
                    return (false, null);
                }

                var offset = KeyIdLength;
                var secret = CryptographyUtils.Decapsulate(rotatingKey.PrivateKey, encrypted[offset..(offset += EncapsulationLength)]);
                var nonce = encrypted[offset..(offset += NonceLength)];
                var tag = encrypted[offset..(offset += TagLength)];
                var cipherText = encrypted[offset..];
                var plainText = new byte[cipherText.Length];
                using (var aes = new AesGcm(secret, TagLength))
                {
                    aes.Decrypt(nonce, cipherText, tag, plainText);
                }

                return (true, new MessageDto { Message = Encoding.UTF8.GetString(plainText) });
            }
            catch (Exception e) when (e is FormatException or ArgumentException or CryptographicException)
            {
                _logger.LogWarning("Decryption failed: {message}", e.Message);
                return (false, null);
            }
        }
    }
}
