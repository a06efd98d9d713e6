/*
 * Records acknowledgements for file-transfer packages locally and reports them to a move server,
 * sending each one through a retry policy from PolicyFactory. AcknowledgePackage creates and saves
 * the acknowledgement, sends it, and records the server outcome as Success, Failed or NotSent
 * before saving the package again. AcknowledgeMoveServerPackages resends acknowledgements still
 * marked NotSent, then loads packages whose acknowledgement is finished and hands them to the
 * repository for removal. All database work runs through DbContextProxy.ExecuteAsync, and the
 * server client is resolved from a new DI scope on each call.
 */
using LorriNo.Move.Client.Exceptions;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Infrastructure.Policies;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Repositories;
using LorriNo.Move.Client.Services.MoveServer.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;

namespace LorriNo.Move.Client.Services.AcknowledgingService;

public class AcknowledgingService(
    ILogger<AcknowledgingService> logger,
    IServiceProvider services,
    IFileTransferRepository fileTransferRepository,
    DbContextProxy<FileTransferContext> contextProxy) :
    IAcknowledgingService
{
    protected readonly IAsyncPolicy _retryPolicy = PolicyFactory.CreateRetryForeverRetryPolicy(logger);
    /// <summary>
    /// Used only by AcknowledgeMoveServerPackages; AcknowledgePackage works through the proxy
    /// passed in by its caller.
    /// </summary>
    private readonly DbContextProxy<FileTransferContext> _contextProxy = contextProxy;

    public async Task AcknowledgePackage(Package package, DbContextProxy<FileTransferContext> contextProxy,
        CancellationToken stoppingToken)
    {
        try
        {
            // The repository is expected to set package.Acknowledged here; the null-forgiving read
            // below would otherwise throw, and the outer catch would log it at Debug.
            fileTransferRepository.CreateNewAcknowledgement(package);

            // The package and its new acknowledgement are saved before the server is contacted, so
            // the acknowledgement exists locally even if the send below never finishes.
            await contextProxy.ExecuteAsync(context =>
            {
                context.Packages.Update(package);
                return context.SaveChangesAsync();
            });

            var acknowledgementDto = new AcknowledgeDto
            {
                PackageId = package.Acknowledged!.PackageId,
                Success = package.Acknowledged.Success,
                ErrorText = package.Acknowledged.ErrorText
            };

            logger.LogInformation($"Acknowledging package with id {acknowledgementDto.PackageId}, Success: {acknowledgementDto.Success}, ErrorText: {acknowledgementDto.ErrorText}");

            // The scope, and the scoped IMoveServerService it resolves, are disposed when the
            // method returns.
            using var scope = services.CreateScope();

            var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();

            try
            {
                // Exceptions that escape the retry policy are sorted below:
                // LorriNoMoveHttpException marks the acknowledgement Failed, and ArgumentException
                // leaves it NotSent so AcknowledgeMoveServerPackages sends it again later. Any
                // other exception jumps to the outer catch and skips the final save.
                await _retryPolicy.ExecuteAsync(async (ct) =>
                    {
                        await moveServerService.Acknowledge(acknowledgementDto, stoppingToken);
                    },
                    stoppingToken);

                fileTransferRepository.SetPackageAcknowledgedOnServerStatus(package, OnServerStatus.Success);

                logger.LogDebug($"Package with id {acknowledgementDto.PackageId} successfully acknowledged.");
            }
            catch (LorriNoMoveHttpException lorriNoMoveHttpException)
            {
                fileTransferRepository.SetPackageAcknowledgedOnServerStatus(package, OnServerStatus.Failed);
                logger.LogError(
                    $"Package with id {package.Acknowledged.PackageId} was not acknowledged by the move server. " +
                    $"With exception {lorriNoMoveHttpException.Message}");
            }
            catch (ArgumentException argumentException)
            {
                fileTransferRepository.SetPackageAcknowledgedOnServerStatus(package, OnServerStatus.NotSent);
                logger.LogError(
                    $"Package with id {package.Acknowledged.PackageId} failed to send acknowledged to move server. " +
                    $"With exception {argumentException.Message}");
            }

            logger.LogTrace("Saving acknowledgement.");

            // This second save stores the on-server status set by the repository, and it runs
            // after a success and after either handled failure.
            await contextProxy.ExecuteAsync(context =>
            {
                return fileTransferRepository.SavePackage(
                    package,
                    context);
            });
        }
        catch (Exception e)
        {
            // Nothing is rethrown, cancellation included, so callers never learn that the
            // acknowledgement failed.
            logger.LogDebug("Failed to acknowledge package: " + e.Message);
        }
    }

    public async Task AcknowledgeMoveServerPackages(CancellationToken stoppingToken)
    {
        using var scope = services.CreateScope();

        var moveServerService = scope.ServiceProvider.GetRequiredService<IMoveServerService>();

        logger.LogTrace("Fetching acknowledgements that have not been sent to the server.");

        // Only NotSent rows are picked up; acknowledgements marked Failed are not sent again.
        var acknowledgements = await _contextProxy.ExecuteAsync(
            context => context.Acknowledges
                .Where(x => x.OnServerStatus == OnServerStatus.NotSent)
                .ToArrayAsync());

        if (acknowledgements.Any())
            foreach (var acknowledgement in acknowledgements)
            {
                // Cancellation is checked only between items, so an acknowledgement already being
                // sent runs to completion first.
                if (stoppingToken.IsCancellationRequested) break;

                var acknowledgementDto = new AcknowledgeDto
                {
                    PackageId = acknowledgement.PackageId,
                    Success = acknowledgement.Success,
                    ErrorText = acknowledgement.ErrorText
                };

                logger.LogInformation($"Acknowledging package with id {acknowledgementDto.PackageId}, Success: {acknowledgementDto.Success}, ErrorText: {acknowledgementDto.ErrorText}");

                try
                {
                    await _retryPolicy.ExecuteAsync(
                        async (ct) => { await moveServerService.Acknowledge(acknowledgementDto, stoppingToken); },
                        stoppingToken);

                    acknowledgement.OnServerStatus = OnServerStatus.Success;

                    logger.LogDebug($"Package with id {acknowledgementDto.PackageId} successfully acknowledged.");
                }
                catch (LorriNoMoveHttpException lorriNoMoveHttpException)
                {
                    acknowledgement.OnServerStatus = OnServerStatus.Failed;
                    logger.LogError(
                        $"Package with id {acknowledgement.PackageId} was not acknowledged by the move server. " +
                        $"With exception {lorriNoMoveHttpException.Message}");
                }
                catch (ArgumentException argumentException)
                {
                    // Keeping NotSent means the next call to this method tries the same
                    // acknowledgement again.
                    acknowledgement.OnServerStatus = OnServerStatus.NotSent;
                    logger.LogError(
                        $"Package with id {acknowledgement.PackageId} failed to send acknowledged to move server. " +
                        $"With exception {argumentException.Message}");
                }

                logger.LogTrace("Saving acknowledgement.");

                // SaveAcknowledgment returns false instead of throwing, so one failed save does
                // not stop the loop.
                var acknowledgmentWasSaved = await _contextProxy.ExecuteAsync(context =>
                {
                    return SaveAcknowledgment(acknowledgement, context);
                });

                if (acknowledgmentWasSaved)
                {
                    logger.LogTrace($"Acknowledgement saved for package with id {acknowledgement.PackageId}");
                }
            }


        // A package counts as finished when its acknowledgement succeeded and the server accepted
        // it, or when the server rejected it. For example, Success=false with
        // OnServerStatus=Failed is removed, but Success=false with OnServerStatus=Success, or any
        // NotSent acknowledgement, is kept. Files and ErrorFiles are included so that removal
        // receives the related rows, and AsSplitQuery loads each include in a separate query.
        var finishedAcknowledgedPackages = await _contextProxy.ExecuteAsync(
            context => context.Packages
                .Where(x => ((x.Acknowledged.Success &&
                             x.Acknowledged.OnServerStatus == OnServerStatus.Success)
                             ||
                             x.Acknowledged.OnServerStatus == OnServerStatus.Failed))
                .Include(x => x.Acknowledged)
                .Include(x => x.Files)
                .Include(x => x.ErrorFiles)
                .AsSplitQuery()
                .ToArrayAsync());


        if (finishedAcknowledgedPackages is not null && finishedAcknowledgedPackages.Any())
            await fileTransferRepository.RemovePackages(finishedAcknowledgedPackages, _contextProxy);
    }

    /// <summary>
    /// Returns true when either save attempt succeeds, and false only when the reload-and-save
    /// fallback also throws.
    /// </summary>
    private async Task<bool> SaveAcknowledgment(Acknowledge acknowledgement, FileTransferContext context)
    {
        try
        {
            context.Acknowledges.Update(acknowledgement);
            await context.SaveChangesAsync();
        }
        catch
        {
            // Acknowledge might be removed from database if packages are removed.
            // In that case reload the acknowledgement.

            try
            {
                // Reload overwrites the entity's values with the database values, so the status
                // the caller set is not part of this second save.
                context.Entry(acknowledgement).Reload();
                await context.SaveChangesAsync();
            }
            catch
            {
                logger.LogError($"Failed to reload acknowledgement with id {acknowledgement.Id} " +
                                $"because it was removed from the database.");
                return false;
            }
        }

        return true;
    }
}
