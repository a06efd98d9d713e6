using System;

namespace LanvoTec.Client.API.Infrastructure.Entities
{
    public enum RotatingKeyType
    {
        MLKEM768
    }

    public class RotatingKey
    {
        public Guid Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public RotatingKeyType Type { get; set; }
        public string PrivateKey { get; set; } = null!;
        public string PublicKey { get; set; } = null!;
        public bool PublicKeySentToServer { get; set; }
        public int InstallationId { get; set; }
    }
}
