/*
 * Maps SyncFile, placing each file under a parent SyncFolder and a SyncTask, and gives it
 * ownership of its BlobTransferStates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class SyncFileTypeConfiguration : IEntityTypeConfiguration<SyncFile>
{
    public void Configure(EntityTypeBuilder<SyncFile> builder)
    {
        builder.ToTable(nameof(SyncFile));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.Name);
        builder.Property(m => m.IsFolder);
        builder.Property(m => m.Size);
        builder.Property(m => m.ChangedAt);
        builder.Property(m => m.Hash);
        builder.Property(m => m.BlobStoreFileId);
        builder.Property(m => m.CleanupProcessed);
        builder.HasOne(m => m.Parent)
            .WithMany(m => m.Files);
        builder.HasOne(m => m.Task);
        // With ClientCascade, deleting a file also deletes only the BlobTransferStates the context
        // is tracking. The database does not cascade, so untracked states must be loaded first or
        // the foreign key rejects the delete.
        builder.HasMany(m => m.BlobTransferStates)
               .WithOne(m => m.SyncFile)
               .OnDelete(DeleteBehavior.ClientCascade);
    }
}
