/*
 * Maps SyncTask, storing its enum-typed state fields as member names and linking the task to its
 * error reports, files and a root folder. Error reports are removed with their task only while
 * tracked, and the root is found through FolderId.
 */
using LorriNo.Sync.Client.Stores;
using LorriNo.Sync.Client.Stores.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class SyncTaskTypeConfiguration : IEntityTypeConfiguration<SyncTask>
{
    public void Configure(EntityTypeBuilder<SyncTask> builder)
    {
        builder.ToTable(nameof(SyncTask));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.TaskId);
        builder.Property(m => m.StateType);
        builder.Property(m => m.CurrentRevision);
        builder.Property(m => m.Status);
        builder.Property(m => m.DestinationId);
        builder.Property(m => m.IsSyncState);
        builder.Property(m => m.IsScanningForMalware);
        builder.Property(m => m.HasReconciledWithServer);
        // Stored as a name with a database default of Unknown. The Unknown sentinel makes EF omit
        // the column on insert when the value is Unknown, so the database default fills it.
        builder.Property(m => m.DestinationState)
            .HasConversion(new EnumToStringConverter<DestinationState>())
            .HasDefaultValue(DestinationState.Unknown)
            .HasSentinel(DestinationState.Unknown);
        builder.HasMany(m => m.ErrorReports)
            .WithOne(m => m.Task)
            .OnDelete(DeleteBehavior.ClientCascade);
        // With no sentinel set, EF omits TaskType on insert when it equals the enum's default
        // value, and the database writes Unknown instead.
        builder.Property(m => m.TaskType)
            .HasConversion(new EnumToStringConverter<TaskType>())
            .HasDefaultValue(TaskType.Unknown);
        builder.HasMany(m => m.Files)
            .WithOne(m => m.Task);
        builder.Property(m => m.RevisionStateType)
            .HasConversion(new EnumToStringConverter<StateType>());
        // Root has no inverse navigation. FolderId on the task is the foreign key to the
        // SyncFolder row that serves as root.
        builder.HasOne(m => m.Root)
            .WithMany()
            .HasForeignKey(p => p.FolderId);
    }
}
