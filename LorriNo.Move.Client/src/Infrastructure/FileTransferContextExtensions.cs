using LorriNo.Move.Client.Models;
using Microsoft.EntityFrameworkCore;

namespace LorriNo.Move.Client.Infrastructure;

public static class FileTransferContextExtensions
{
    /// <summary>
    /// Deletes a move task with its package, the package's file rows and the copy of the config
    /// stored with the task. Works by row ids, so the task may come from another context.
    /// </summary>
    public static async Task RemoveMoveTask(this FileTransferContext context, MoveTask moveTask)
    {
        var packageId = moveTask.Package?.Id;
        var configId = moveTask.MoveConfig?.Id;

        await context.MoveTasks.Where(x => x.Id == moveTask.Id).ExecuteDeleteAsync();
        await context.Set<DuaFile>().Where(x => x.PartOfPackage.Id == packageId || x.ErrorInPackage.Id == packageId).ExecuteDeleteAsync();
        await context.Packages.Where(x => x.Id == packageId).ExecuteDeleteAsync();
        // Providers do not cascade with their rules, so they go first.
        await context.Providers.Where(x => context.TransferRules.Any(r => r.MoveConfigId == configId && r.Providers.Contains(x))).ExecuteDeleteAsync();
        await context.MoveConfigs.Where(x => x.Id == configId).ExecuteDeleteAsync();
    }
}
