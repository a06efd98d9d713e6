using System;
using System.Collections.Generic;

namespace LanvoTec.Client.API.Infrastructure.Entities
{
    /// <summary>
    /// The one installation this client is registered as. Password holds the Base64 of the
    /// password text given to the cloud at activation.
    /// </summary>
    public class Installation
    {
        public int Id { get; set; }
        public Guid InstallationId { get; set; }
        public string Identity { get; set; } = null!;
        public string Name { get; set; } = null!;
        public string Password { get; set; } = null!;
        public string? BlobStorageLocation { get; set; }
        public string? OsType { get; set; }
        public List<RotatingKey> RotatingKeys { get; set; } = new();
    }
}
