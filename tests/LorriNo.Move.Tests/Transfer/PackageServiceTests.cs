using LorriNo.Move.Client.Services.Unpackaging;

namespace LorriNo.Move.Tests.Transfer;

/// <summary>
/// The id sets through which live link notices wake the download loop.
/// </summary>
public class PackageServiceTests
{
    [Fact]
    public void A_notice_that_arrives_after_the_set_was_drained_wakes_the_next_wait()
    {
        var service = new PackageService();
        service.NewPackageAvailable(Guid.NewGuid()).Wait();
        Assert.True(service.GetNewTask().IsCompleted);
        service.GetTasksWithAvailableDownload();

        service.NewPackageAvailable(Guid.NewGuid()).Wait();

        Assert.True(service.GetNewTask().IsCompleted);
        service.GetTasksWithAvailableDownload();
        Assert.False(service.GetNewTask().IsCompleted);
    }

    [Fact]
    public void The_packages_in_process_are_a_copy_that_a_later_claim_leaves_alone()
    {
        var service = new PackageService();
        service.PackageInProcess(Guid.NewGuid());
        service.PackageInProcess(Guid.NewGuid());

        using var packages = service.GetPackageInProcess().GetEnumerator();
        Assert.True(packages.MoveNext());
        service.PackageInProcess(Guid.NewGuid());

        Assert.True(packages.MoveNext());
        Assert.False(packages.MoveNext());
    }
}
