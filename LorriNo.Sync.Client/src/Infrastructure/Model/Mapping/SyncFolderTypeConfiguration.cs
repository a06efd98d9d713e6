/*
 * Maps SyncFolder into a tree. Each folder belongs to one SyncTask, listed in the task's Folders,
 * and to a parent folder, listed in that parent's Folders.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class SyncFolderTypeConfiguration : IEntityTypeConfiguration<SyncFolder>
{
    public void Configure(EntityTypeBuilder<SyncFolder> builder)
    {
        builder.ToTable(nameof(SyncFolder));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.Name);
        builder.HasOne(m => m.SyncTask)
            .WithMany(m => m.Folders);
        builder.HasOne(m => m.Parent)
            .WithMany(m => m.Folders);
    }
}
