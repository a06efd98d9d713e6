using System.Threading.Tasks;
using LanvoTec.Services.DigitalPlaformClient.Dto;

namespace LanvoTec.Client.API.Services.Cryptography
{
    public interface ICryptographyService
    {
        Task<(bool IsValid, EncryptedMessageDto? EncryptedMessage)> EncryptMessage(MessageDto messageDto);
        Task<(bool IsValid, MessageDto? Message)> DecryptMessage(EncryptedMessageDto encryptedMessageDto);
    }
}
