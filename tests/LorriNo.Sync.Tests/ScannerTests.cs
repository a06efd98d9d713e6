using LanvoTec.IO.FileSystem;
using LanvoTec.IO.FileSystem.Local;
using LorriNo.DirectoryState.Common;
using LorriNo.FolderMonitor.FileSystem;
using LorriNo.FolderMonitor.Service;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorriNo.Sync.Tests;

public class ScannerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;

    private class LocalFactory : IFileSystemHelperFactory
    {
        public IFileSystemHelper Create() => new FileSystemHelper();
    }

    private void Write(string path, string text)
    {
        var full = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    private async Task<List<string>> Scan(IDirectoryState baseline, Matcher? filter = null)
    {
        var scanner = new ScannerServiceFactory(NullLogger<ScannerService>.Instance)
            .SetDirectory(_root, baseline).SetFilter(filter!).SetFileSystemHelperFactory(new LocalFactory()).Build();
        var diffs = await scanner.ExecuteAsync(CancellationToken.None);
        return diffs.Select(d => $"{d.ChangeType} {d.Path.FullPath}{(d.Path.IsFolder ? "/" : "")}").ToList();
    }

    [Fact]
    public async Task Scan_keeps_what_the_globs_select()
    {
        Write("a.txt", "a");
        Write("b.log", "b");
        Write("sub/c.txt", "c");
        Write("skip/d.txt", "d");
        var filter = new Matcher();
        filter.AddInclude("**/*.txt");
        filter.AddExclude("skip/**");

        var diffs = await Scan(new EditableDirectoryState(), filter);

        Assert.Equal(["Created a.txt", "Created sub/", "Created sub/c.txt"], diffs.Order());
    }

    [Fact]
    public async Task Diff_finds_deep_changes_removed_folders_and_files_replaced_by_folders()
    {
        Write("a/b/c/deep.txt", "one");
        Write("gone/1.txt", "1");
        Write("gone/in/2.txt", "2");
        Write("swap", "file");
        var before = new FileSystemDirectoryState();
        await before.Populate(_root, new FileSystemHelper(), false, CancellationToken.None);

        Write("a/b/c/deep.txt", "longer");
        Directory.Delete(Path.Combine(_root, "gone"), true);
        File.Delete(Path.Combine(_root, "swap"));
        Write("swap/x.txt", "x");

        var diffs = await Scan(before);

        Assert.Equal(["Changed a/b/c/deep.txt", "Created swap/", "Created swap/x.txt", "Deleted gone/", "Deleted gone/1.txt",
            "Deleted gone/in/", "Deleted gone/in/2.txt", "Deleted swap"], diffs.Order());
        // Content goes before its folder is deleted and after it is created; the file goes before the folder that replaces it.
        Assert.True(diffs.IndexOf("Deleted gone/in/2.txt") < diffs.IndexOf("Deleted gone/in/"));
        Assert.True(diffs.IndexOf("Deleted gone/in/") < diffs.IndexOf("Deleted gone/"));
        Assert.True(diffs.IndexOf("Deleted swap") < diffs.IndexOf("Created swap/"));
        Assert.True(diffs.IndexOf("Created swap/") < diffs.IndexOf("Created swap/x.txt"));
    }

    public void Dispose() => Directory.Delete(_root, true);
}
