/*
 * Package cancellation contract, keyed by move config Guid and package Guid. It offers marking a
 * package as cancelling with its direction, checking that flag, and marking the package cancelled.
 * Async methods cancel uploads, downloads and finished downloads, the last taking a temporary file
 * path. Two events signal upload and download cancellation.
 */
using LorriNo.Move.Client.Models.Enums;

namespace LorriNo.Move.Client.Services.CancelTransmissionService
{
    public interface ICancelTransmissionService
    {
        event EventHandler UploadPackageCancelled;
        event EventHandler DownloadPackageCancelled;

        void SetPackageCancelling(Guid moveConfigId, Guid packageGuidId, CancelPackageType cancelPackageType);
        bool CheckIfPackageCancelling(Guid moveConfigId, Guid packageGuidId);
        void MarkPackageCancelled(Guid moveConfigId, Guid packageGuidId);
        Task CancelUploadPackage(Guid moveConfigId, Guid packageGuidId, CancellationToken cancellationToken);
        Task CancelDownloadPackage(Guid moveConfigId, Guid packageGuidId, CancellationToken cancellationToken);
        Task CancelFinishedDownloadPackage(Guid moveConfigId, Guid packageGuidId, string tempFilePath, CancellationToken cancellationToken);
    }
}
