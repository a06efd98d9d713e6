/*
 * Maps RemoteDiff rows, storing the change type as its enum member name and the ParentPath segment
 * list as one separator-joined string. A custom comparer lets change tracking notice edits made
 * inside that list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorriNo.DirectoryState.Common.Operations.Diff;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace LorriNo.Sync.Client.Infrastructure.Model.Mapping;

public class RemoteDiffTypeConfiguration : IEntityTypeConfiguration<RemoteDiff>
{
    public void Configure(EntityTypeBuilder<RemoteDiff> builder)
    {
        // Writing joins the segments with the platform separator, so ["docs","img"] becomes
        // "docs/img" on Linux and "docs\img" on Windows. Reading splits the string back, and a
        // null or empty column yields an empty array, so an empty list round-trips.
        var pathConverter = new ValueConverter<ICollection<string>, string>(
            v => string.Join(Path.DirectorySeparatorChar, v),
            v => string.IsNullOrEmpty(v) ? System.Array.Empty<string>() : v.Split(Path.DirectorySeparatorChar, System.StringSplitOptions.None) ?? System.Array.Empty<string>());

        // Equality is ordered and element by element, and every list hashes to 0. The snapshot is
        // a ToList copy, so an in-place Add or Remove on ParentPath is seen as a change on save.
        var pathComparer = new ValueComparer<ICollection<string>>(
            (c1, c2) => c1.SequenceEqual(c2),
            c => 0,
            c => c.ToList());

        builder.ToTable(nameof(RemoteDiff));
        builder.HasKey(m => m.Id);
        builder.Property(m => m.TaskId);
        builder.Property(m => m.Index);
        builder.Property(m => m.Name);
        // Stored as the StateChange member name, so existing rows keep the old text if a member is
        // renamed.
        builder.Property(m => m.ChangeType)
            .HasConversion(new EnumToStringConverter<StateChange>());
        builder.Property(m => m.IsFolder);
        builder.Property(m => m.FileSize);
        builder.Property(m => m.FileModificationTimeUtc);
        builder.Property(m => m.FileKey);
        builder.Property(m => m.BlobStoreFileId);
        builder.Property(m => m.ParentPath)
            .HasConversion(pathConverter, pathComparer);
        builder.Property(m => m.IsDownloaded);
    }
}
