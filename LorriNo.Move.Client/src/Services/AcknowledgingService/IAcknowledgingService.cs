/*
 * Acknowledges either one package through a caller-supplied context proxy or the server's packages
 * in bulk; both calls are cancellable.
 */
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;

namespace LorriNo.Move.Client.Services.AcknowledgingService
{
    public interface IAcknowledgingService
    {
        Task AcknowledgePackage(Package package, DbContextProxy<FileTransferContext> contextProxy, CancellationToken stoppingToken);
        Task AcknowledgeMoveServerPackages(CancellationToken stoppingToken);
    }
}
