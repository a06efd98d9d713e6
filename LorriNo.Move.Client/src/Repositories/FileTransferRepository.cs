/*
 * Reads, updates and deletes Package rows in FileTransferContext, mostly by passing lambdas to
 * DbContextProxy.ExecuteAsync. Queries filter by Guid, FinishedDownloading or acknowledgement
 * status, and some also load Acknowledged, Files and ErrorFiles. The save paths share one pattern:
 * on a failed SaveChangesAsync they reload the affected packages from the database and save once
 * more, then log rather than rethrow if that fails too. CreateNewAcknowledgement and
 * SetPackageAcknowledgedOnServerStatus only change objects in memory, so a later save is needed to
 * persist them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;

namespace LorriNo.Move.Client.Repositories
{
    public class FileTransferRepository : IFileTransferRepository
    {
        private readonly ILogger<FileTransferRepository> _logger;

        public FileTransferRepository(ILogger<FileTransferRepository> logger)
        {
            _logger = logger;
        }

        public async Task<Package[]> GetSucesfullAndFaildPackages(DbContextProxy<FileTransferContext> contextProxy)
        {
            // This matches packages that succeeded and were confirmed Success on the server, plus
            // any with server status Failed whatever Success holds. For example, Success=false
            // with status Success is left out. AsSplitQuery loads each included navigation in its
            // own SQL query instead of one join, so Files and ErrorFiles do not multiply each
            // other's rows.
            var packages = await contextProxy.ExecuteAsync(context => context.Packages
                .Where(x => ((x.Acknowledged.Success == true) && x.Acknowledged.OnServerStatus == OnServerStatus.Success) || (x.Acknowledged.OnServerStatus == OnServerStatus.Failed))
                .Include(x => x.Acknowledged)
                .Include(x => x.Files)
                .Include(x => x.ErrorFiles)
                .AsSplitQuery()
                .ToArrayAsync());

            return packages;
        }

        public async Task<Package> GetFinishedDownloadingPackage(Guid packageGuid, DbContextProxy<FileTransferContext> contextProxy)
        {
            // Only the package row is loaded, without Acknowledged or the file lists. The result
            // is null if no downloaded package has this Guid.
            var package = await contextProxy.ExecuteAsync(context => context.Packages.Where(x => x.Guid == packageGuid && x.FinishedDownloading == true).FirstOrDefaultAsync());

            return package;
        }

        public async Task<Package> GetFinishedDownloadingPackageWithIncludes(Guid packageGuid, DbContextProxy<FileTransferContext> contextProxy)
        {
            // The filter matches GetFinishedDownloadingPackage, but the acknowledgement and both
            // file lists are loaded too.
            var package = await contextProxy.ExecuteAsync(context => context.Packages.Where(x => x.Guid == packageGuid && x.FinishedDownloading == true)
                .Include(x => x.Acknowledged)
                .Include(x => x.Files)
                .Include(x => x.ErrorFiles)
                .AsSplitQuery()
                .FirstOrDefaultAsync());

            return package;
        }

        public async Task<List<Package>> GetDownloadedPackages(DbContextProxy<FileTransferContext> contextProxy)
        {
            var downloadedPackages = await contextProxy.ExecuteAsync(context => context.Packages.Where(x => x.FinishedDownloading == true)
                .Include(x => x.Acknowledged)
                .Include(x => x.Files)
                .Include(x => x.ErrorFiles)
                .AsSplitQuery()
                .ToListAsync());

            return downloadedPackages;
        }

        public async Task<Package> GetPackageByGuidId(Guid packageGuidId, DbContextProxy<FileTransferContext> contextProxy)
        {
            // This matches on Guid only, whatever FinishedDownloading holds, and loads no related
            // data.
            var package = await contextProxy.ExecuteAsync(context => context.Packages.FirstOrDefaultAsync(p => p.Guid == packageGuidId));
            return package;
        }

        /// <summary>
        /// Only the in-memory acknowledgement changes; package.Acknowledged must be non-null, and
        /// nothing is saved here.
        /// </summary>
        public void SetPackageAcknowledgedOnServerStatus(Package package, OnServerStatus onServerStatus)
        {
            package.Acknowledged.OnServerStatus = onServerStatus;
        }

        public async Task RemovePackages(Package[] packages, DbContextProxy<FileTransferContext> contextProxy)
        {
            // Related rows come only from navigations that are already loaded. A package fetched
            // without includes adds nothing to these lists, so only its package row is removed
            // explicitly.
            var acknowledges = packages.Select(x => x.Acknowledged).Where(a => a != null).ToList();
            var files = packages.SelectMany(x => x.Files ?? Array.Empty<DuaFile>()).Where(f => f != null).ToList();
            var errorFiles = packages.SelectMany(x => x.ErrorFiles ?? Array.Empty<DuaFile>()).Where(ef => ef != null).ToList();

            await contextProxy.ExecuteAsync(context =>
            {
                if (acknowledges.Any())
                    context.Acknowledges.RemoveRange(acknowledges);
                if (files.Any())
                    context.RemoveRange(files);
                if (errorFiles.Any())
                    context.RemoveRange(errorFiles);

                // These calls only mark entities for deletion. SavePackages commits all of them in
                // one SaveChangesAsync, and its Task is what ExecuteAsync awaits.
                context.RemoveRange(packages);

                return SavePackages(packages, context);
            });
        }

        public async Task SavePackage(Package package, FileTransferContext context)
        {
            try
            {
                // Update attaches the package and its reachable related entities for saving.
                context.Packages.Update(package);
                await context.SaveChangesAsync();
            }
            catch
            {
                try
                {
                    // Reload overwrites the package with its database values and drops its unsaved
                    // changes before the second save.
                    context.Entry(package).Reload();
                    await context.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Failed to reload acknowledgement with id {package.Acknowledged.Id} because it was removed from the database. Exception {ex}");
                }
            }
        }

        public async Task SaveUnpackedDuaFileInBatch(Package package, DbContextProxy<FileTransferContext> contextProxy)
        {
            try
            {
                // Bulk update the package with all unpacked files
                await contextProxy.ExecuteAsync(context =>
                {
                    // This saves the whole package graph, including the files marked unpacked.
                    // Unlike SavePackage there is no reload retry, and any failure is only logged,
                    // so callers cannot tell whether the files were stored.
                    context.Packages.Update(package);
                    return context.SaveChangesAsync();
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to save unpacked DuaFiled in batch in package with id {package.Id}. Exception {e}");
            }
        }

        /// <summary>
        /// Any existing acknowledgement is replaced by a new one marked NotSent and successful,
        /// keyed to the package Guid. It is stored only when the package is next saved.
        /// </summary>
        public void CreateNewAcknowledgement(Package package)
        {
            package.Acknowledged = new Acknowledge()
            {
                PackageId = package.Guid,
                OnServerStatus = OnServerStatus.NotSent,
                ErrorText = string.Empty,
                Success = true
            };
        }

        private async Task SavePackages(Package[] packages, FileTransferContext context)
        {
            try
            {
                await context.SaveChangesAsync();
            }
            catch
            {
                try
                {
                    // Each package is reloaded asynchronously before one retry of the save. A
                    // second failure is logged and not rethrown.
                    foreach (var package in packages)
                    {
                        await context.Entry(package).ReloadAsync();
                    }
                    await context.SaveChangesAsync();
                }
                catch
                {
                    _logger.LogError("Failed to reload packages because were removed from the database.");
                }
            }
        }
    }
}
