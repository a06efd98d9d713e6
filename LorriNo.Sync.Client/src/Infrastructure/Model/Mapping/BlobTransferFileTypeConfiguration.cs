/*
 * Maps BlobTransferFile to a table named after the class, keyed on Id. Its blob store id, hash,
 * owning TaskId and UTC modification time are its columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class BlobTransferFileTypeConfiguration : IEntityTypeConfiguration<BlobTransferFile>
{
    public void Configure(EntityTypeBuilder<BlobTransferFile> builder)
    {
        builder.ToTable(nameof(BlobTransferFile));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.BlobStoreFileId);
        builder.Property(m => m.Hash);
        builder.Property(m => m.TaskId);
        builder.Property(m => m.LastModificationTimeUtc);
    }
}
