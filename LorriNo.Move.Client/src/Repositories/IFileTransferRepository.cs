/*
 * Data access contract for transfer packages. Seven of the ten methods take a DbContextProxy over
 * FileTransferContext, while SavePackage takes a FileTransferContext directly.
 * CreateNewAcknowledgement and SetPackageAcknowledgedOnServerStatus are synchronous and take no
 * context at all. Lookups by package Guid return a single Package, and the bulk read of successful
 * and failed packages returns an array that RemovePackages also accepts.
 */
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Repositories
{
    public interface IFileTransferRepository
    {
        void CreateNewAcknowledgement(Package package);
        Task<List<Package>> GetDownloadedPackages(DbContextProxy<FileTransferContext> contextProxy);
        Task<Package> GetFinishedDownloadingPackage(Guid packageGuid, DbContextProxy<FileTransferContext> contextProxy);
        Task<Package> GetFinishedDownloadingPackageWithIncludes(Guid packageGuid, DbContextProxy<FileTransferContext> contextProxy);
        Task<Package[]> GetSucesfullAndFaildPackages(DbContextProxy<FileTransferContext> contextProxy);
        Task RemovePackages(Package[] packages, DbContextProxy<FileTransferContext> contextProxy);
        Task SavePackage(Package package, FileTransferContext context);
        void SetPackageAcknowledgedOnServerStatus(Package package, OnServerStatus onServerStatus);
        Task<Package> GetPackageByGuidId(Guid packageGuidId, DbContextProxy<FileTransferContext> contextProxy);
        Task SaveUnpackedDuaFileInBatch(Package package, DbContextProxy<FileTransferContext> contextProxy);
    }
}
