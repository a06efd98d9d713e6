/*
 * Maps the UploadRevisionInProgress entity for Entity Framework Core, setting its table name, its
 * Id primary key and a required TaskId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class UploadRevisionInProgressTypeConfiguration : IEntityTypeConfiguration<UploadRevisionInProgress>
{
    public void Configure(EntityTypeBuilder<UploadRevisionInProgress> builder)
    {        
        builder.ToTable("UploadRevisionInProgress");
        builder.HasKey(m => m.Id);

        // IsRequired makes the TaskId column non-nullable in the database schema.
        builder
            .Property(m => m.TaskId)
            .IsRequired();
    }
}
