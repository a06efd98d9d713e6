/*
 * Holds the shared services that a file receiver handler needs, as supplied by dependency
 * injection. On request it hands them to a new WebSocket-based handler for a given move config.
 * The factory stores no config, so one instance can serve many tasks, with the config as the only
 * per-call input.
 */
using AutoMapper;
using LorriNo.Move.Client.FileSystem;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Services.CancelTransmissionService;
using LorriNo.Move.Client.Services.ErrorService;
using LorriNo.Move.Client.Services.Filter;

using Microsoft.Extensions.Logging;

namespace LorriNo.Move.Client.Services.Unpackaging;

public class FileReceiverHandlerFactory
{
    private readonly IMoveServerService _moveServerService;
    private readonly DbContextProxy<FileTransferContext> _contextProxy;
    private readonly IMapper _mapper;
    private readonly IFilterService _filterService;
    private readonly FileSystemHelperFactory _fileSystemHelperFactory;
    private readonly IErrorService _errorService;
    private readonly DestinationCoordinator _destinationCoordinator;
    private readonly System.IServiceProvider _services;
    private readonly ICancelTransmissionService _cancelTransmissionService;
    private readonly ILogger<FileReceiverHandler> _logger;

    public FileReceiverHandlerFactory(IMoveServerService moveServerService, DbContextProxy<FileTransferContext> contextProxy, IMapper mapper, IFilterService filterService, FileSystemHelperFactory fileSystemHelperFactory, IErrorService errorService, DestinationCoordinator destinationCoordinator, System.IServiceProvider services, ICancelTransmissionService cancelTransmissionService, ILogger<FileReceiverHandler> logger)
    {
        _moveServerService = moveServerService;
        _contextProxy = contextProxy;
        _mapper = mapper;
        _filterService = filterService;
        _fileSystemHelperFactory = fileSystemHelperFactory;
        _errorService = errorService;
        _destinationCoordinator = destinationCoordinator;
        _services = services;
        _cancelTransmissionService = cancelTransmissionService;
        _logger = logger;
    }

    /// <summary>
    /// Each call builds a fresh handler and nothing is cached. Two calls for the same config
    /// therefore give two independent handlers over the same injected services, all logging under
    /// the FileReceiverHandler category.
    /// </summary>
    public FileReceiverHandler CreateFileReceiverHandler(MoveConfig config)
    {
        return new WebSocketFileReceiverHandler(_moveServerService, _contextProxy, _logger, _mapper, _filterService, config, _fileSystemHelperFactory, _errorService, _destinationCoordinator, _cancelTransmissionService, _services);
    }
}
