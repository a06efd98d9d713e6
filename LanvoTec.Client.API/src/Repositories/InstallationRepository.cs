using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LanvoTec.Client.API.Infrastructure;
using LanvoTec.Client.API.Infrastructure.Entities;
using LanvoTec.Client.API.Infrastructure.Exceptions;
using LanvoTec.Client.API.Model;
using Microsoft.EntityFrameworkCore;

namespace LanvoTec.Client.API.Repositories
{
    public class InstallationRepository
    {
        private readonly ConfigContext _context;

        public InstallationRepository(ConfigContext context)
        {
            _context = context;
        }

        public Task<Installation?> GetInstallation()
        {
            return _context.Installations.Include(i => i.RotatingKeys).OrderBy(i => i.Id).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Replaces any stored installation with the given one.
        /// </summary>
        public async Task SetInstallation(Installation installation)
        {
            _context.Installations.RemoveRange(_context.Installations);
            _context.Installations.Add(installation);
            await _context.SaveChangesAsync();
        }

        public async Task ChangeInstallation(ChangeInstallationDto changeInstallation)
        {
            var installation = await GetRequiredInstallation();
            installation.Name = changeInstallation.Name;
            installation.BlobStorageLocation = changeInstallation.BlobStorageLocation;
            await _context.SaveChangesAsync();
        }

        public async Task SetOsType(string osType)
        {
            var installation = await GetRequiredInstallation();
            installation.OsType = osType;
            await _context.SaveChangesAsync();
        }

        public async Task<RotatingKey> AddRotatingKey(string privateKey, string publicKey, RotatingKeyType type)
        {
            var installation = await GetRequiredInstallation();
            var rotatingKey = new RotatingKey
            {
                Id = Guid.NewGuid(),
                CreatedAt = DateTime.UtcNow,
                Type = type,
                PrivateKey = privateKey,
                PublicKey = publicKey,
                InstallationId = installation.Id,
            };
            _context.RotatingKeys.Add(rotatingKey);
            await _context.SaveChangesAsync();

            return rotatingKey;
        }

        public async Task SetRotatingPublicKeySentToServer(Guid rotatingKeyId)
        {
            var rotatingKey = await _context.RotatingKeys.SingleAsync(k => k.Id == rotatingKeyId);
            rotatingKey.PublicKeySentToServer = true;
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// The newest rotating key, or null before the first rotation.
        /// </summary>
        public async Task<RotatingKey?> GetLatestRotatingKey()
        {
            return (await GetInstallation())?.RotatingKeys.OrderBy(k => k.CreatedAt).LastOrDefault();
        }

        public string GetComputerHostname()
        {
            return Dns.GetHostName();
        }

        private async Task<Installation> GetRequiredInstallation()
        {
            return await GetInstallation() ?? throw new ClientDomainException("The installation is not activated yet.");
        }
    }
}
