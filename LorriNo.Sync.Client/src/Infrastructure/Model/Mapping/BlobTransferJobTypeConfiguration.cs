/*
 * Maps BlobTransferJob, keyed by TaskId, and links it to its BlobTransferFile rows through their
 * TaskId column. Deleting a job cascades to all of its files.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class BlobTransferJobTypeConfiguration : IEntityTypeConfiguration<BlobTransferJob>
{
    public void Configure(EntityTypeBuilder<BlobTransferJob> builder)
    {
        builder.ToTable(nameof(BlobTransferJob));
        builder.HasKey(m => m.TaskId);
        builder.Property(m => m.Revision);

        builder.HasMany(m => m.Files)
            .WithOne()
            .HasForeignKey(m => m.TaskId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
