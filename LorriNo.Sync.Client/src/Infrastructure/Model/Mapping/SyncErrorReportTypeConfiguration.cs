/*
 * Maps SyncErrorReport columns and links each report to one SyncTask through the task's
 * ErrorReports collection. SyncTaskTypeConfiguration configures the same relationship from the
 * task side and sets its client-side cascade delete.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public sealed class SyncErrorReportTypeConfiguration : IEntityTypeConfiguration<SyncErrorReport>
{
    public void Configure(EntityTypeBuilder<SyncErrorReport> builder)
    {
        builder.ToTable(nameof(SyncErrorReport));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.ChangeType);
        builder.Property(m => m.Details);
        builder.Property(m => m.IsFolder);
        builder.Property(m => m.Name);
        builder.Property(m => m.Path);
        builder.Property(m => m.Revision);
        builder.HasOne(m => m.Task)
               .WithMany(m => m.ErrorReports);
    }
}
