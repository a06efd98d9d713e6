/*
 * Maps PendingMetadata with TaskId, StateId and Diff as non-null columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class PendingMetadataTypeConfiguration : IEntityTypeConfiguration<PendingMetadata>
{
    public void Configure(EntityTypeBuilder<PendingMetadata> builder)
    {
        builder.ToTable(nameof(PendingMetadata));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.TaskId)
            .IsRequired();
        builder.Property(m => m.StateId)
            .IsRequired();
        builder.Property(m => m.Diff)
            .IsRequired();
        // The unique index allows at most one PendingMetadata row per TaskId, so a second row for
        // the same task fails on save.
        builder.HasIndex(m => m.TaskId)
               .IsUnique();
    }
}
