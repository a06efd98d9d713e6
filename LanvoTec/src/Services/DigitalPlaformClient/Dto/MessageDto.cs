namespace LanvoTec.Services.DigitalPlaformClient.Dto
{
    /// <summary>
    /// A plain message for the LanvoTec client's Cryptography/Encrypt route, and what
    /// Cryptography/Decrypt returns.
    /// </summary>
    public class MessageDto
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// An encrypted message: what Cryptography/Encrypt returns and Cryptography/Decrypt takes.
    /// </summary>
    public class EncryptedMessageDto
    {
        public string EncryptedMessage { get; set; }
    }
}
