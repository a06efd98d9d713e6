/*
 * Maps TaskError keyed on Id. ConfigComputedId and ErrorCode are required columns, while ErrorText
 * may be null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class TaskErrorTypeConfiguration : IEntityTypeConfiguration<TaskError>
{
    public void Configure(EntityTypeBuilder<TaskError> builder)
    {
        builder.ToTable(nameof(TaskError));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.ConfigComputedId)
            .IsRequired();
        builder.Property(m => m.ErrorCode)
            .IsRequired();
        builder.Property(m => m.ErrorText);
    }
}
