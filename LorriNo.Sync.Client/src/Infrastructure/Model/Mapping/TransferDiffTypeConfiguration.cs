/*
 * Maps TransferDiff to the TransferDiffs table, requiring a task and deleting diffs together with
 * their task.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

using Microsoft.EntityFrameworkCore;

public class TransferDiffTypeConfiguration : IEntityTypeConfiguration<TransferDiff>
{
    public void Configure(EntityTypeBuilder<TransferDiff> builder)
    {
        builder.ToTable(nameof(TransferDiff) + 's');
        builder.HasKey(td => td.Id);
        builder.HasOne(td => td.Task)
            .WithMany()
            .OnDelete(DeleteBehavior.Cascade)
            .IsRequired();
        // TaskId is the shadow foreign key EF names from the Task navigation and SyncTask's Id.
        // The unique index allows one diff per task.
        builder.HasIndex("TaskId")
               .IsUnique();
    }
}
