/*
 * Maps RemoteDiffInformation to its own table keyed on Id. It stores the task and destination it
 * belongs to and a revision number, with no relationships configured.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class RemoteDiffInformationTypeConfiguration : IEntityTypeConfiguration<RemoteDiffInformation>
{
    public void Configure(EntityTypeBuilder<RemoteDiffInformation> builder)
    {
        builder.ToTable(nameof(RemoteDiffInformation));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.TaskId);
        builder.Property(m => m.DestinationId);
        builder.Property(m => m.Revision);
    }
}
