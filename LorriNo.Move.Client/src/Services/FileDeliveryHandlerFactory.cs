/*
 * Collects the services delivery handlers need and, for each MoveConfig, builds a new
 * WebPostFileDeliveryHandler from them, so callers supply only the configuration.
 */
using AutoMapper;
using LorriNo.FileHash;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.Filter;
using LorriNo.Move.Client.Services.Malware;
using Microsoft.Extensions.Logging;

namespace LorriNo.Move.Client.Services;

public class FileDeliveryHandlerFactory
{
    /// <summary>
    /// Typed for FileDeliveryHandler and passed unchanged to each handler, so handler logs appear
    /// under that category.
    /// </summary>
    private readonly ILogger<FileDeliveryHandler> _logger;
    private readonly IMoveServerService _moveServerService;
    private readonly DbContextProxy<FileTransferContext> _contextProxy;
    private readonly IFilterService _filterService;
    /// <summary>
    /// Every handler built here receives this same instance, so their posts share one four-slot
    /// limit.
    /// </summary>
    private readonly SourceCoordinator _sourceCoordinator;
    private readonly IMapper _mapper;
    private readonly IFileHashService _fileHashService;
    private readonly MalwareService _malwareService;
    private readonly PathService _pathService;

    public FileDeliveryHandlerFactory(
        ILogger<FileDeliveryHandler> logger, 
        IMoveServerService moveServerService, 
        DbContextProxy<FileTransferContext> contextProxy,
        IFilterService filterService,
        SourceCoordinator sourceCoordinator,
        IMapper mapper,
        IFileHashService fileHashService,
        MalwareService malwareService,
        PathService pathService)
    {
        _logger = logger;
        _moveServerService = moveServerService;
        _contextProxy = contextProxy;
        _filterService = filterService;
        _sourceCoordinator = sourceCoordinator;
        _mapper = mapper;
        _fileHashService = fileHashService;
        _malwareService = malwareService;
        _pathService = pathService;
    }

    public FileDeliveryHandler CreateFileDeliveryHandler(MoveConfig config)
    {
        // Each call allocates a separate handler; the MoveConfig is the only per-call argument,
        // and all other dependencies are shared across handlers.
        return new WebPostFileDeliveryHandler(_logger, _filterService, _moveServerService, _mapper, _sourceCoordinator, _contextProxy, config, _fileHashService, _malwareService, _pathService);
    }
}
