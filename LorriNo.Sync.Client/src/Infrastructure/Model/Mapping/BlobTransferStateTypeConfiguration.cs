/*
 * Maps BlobTransferState, keyed on Id with an IsStarted flag, and ties each state to one SyncFile
 * whose BlobTransferStates collection holds it. The delete behavior is set from the SyncFile side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class BlobTransferStateTypeConfiguration : IEntityTypeConfiguration<BlobTransferState>
{
    public void Configure(EntityTypeBuilder<BlobTransferState> builder)
    {
        builder.ToTable(nameof(BlobTransferState));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.IsStarted);
        builder.HasOne(m => m.SyncFile)
               .WithMany(m => m.BlobTransferStates);
    }
}
