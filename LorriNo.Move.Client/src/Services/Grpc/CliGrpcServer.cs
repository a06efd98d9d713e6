/*
 * Exposes a set of gRPC calls for the command-line tool: status counts, config and package
 * listings, config reload, transfer cancellation, error listings, a streamed log tail and a forced
 * auth-token refresh. The server holds only the root service provider, so each call opens its own
 * DI scope and resolves the config service, database proxy, WebSocket auth service or cancel
 * service from it. Package state is worked out by matching each package's LorriNoId against the
 * current source and destination config ids, and GetStatus and ListPackages use the same rule. Log
 * tailing reads the newest Serilog file directly from disk and parses level and timestamp out of
 * each text line.
 */
using System.Globalization;
using LorriNo.Move.Client.Grpc;
using LorriNo.Move.Client.Infrastructure;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Models.Enums;
using LorriNo.Move.Client.Services.CancelTransmissionService;
using LorriNo.Move.Client.Services.Config;
using LorriNo.Move.Client.Services.WebSocketClientService;
using Grpc.Core;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Status = Grpc.Core.Status;
using Package = LorriNo.Move.Client.Models.Package;
using MoveConfig = LorriNo.Move.Client.Models.MoveConfig;

namespace LorriNo.Move.Client.Services.Grpc;

/// <summary>
/// Implements the MoveClientCli gRPC service surface consumed by the
/// command-line tool.
/// </summary>
public sealed class CliGrpcServer : MoveClientCli.MoveClientCliBase
{
    /// <summary>
    /// Row limit used by ListPackages and ListErrors when the request's Max is zero or negative.
    /// </summary>
    private const int _defaultMaxRows = 50;
    /// <summary>
    /// Upper bound on TailLogs lines; a request for 50000 lines is cut to 10000.
    /// </summary>
    private const int _maxTailLines = 10000;

    // Apportioning a slice of the log file to satisfy TailLogsRequest.lines. We
    // read 300 bytes per requested line and discard the overflow.
    private const long _averageLogLineBytes = 300;

    /// <summary>
    /// Only the root provider is held; scoped services such as the database proxy must come from a
    /// per-call scope.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<CliGrpcServer> _logger;

    /// <summary>
    /// Number of leading characters of a log line handed to the "u" parse in ExtractTimestamp.
    /// </summary>
    private const int _serilogTimestampLength = 20;

    public CliGrpcServer(IServiceProvider serviceProvider, ILogger<CliGrpcServer> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }


    /// <summary>
    /// Builds the status from three sources in order: the config list, three package counts in one
    /// database call, and a token probe. A failed probe is logged at Debug level and reported as
    /// AuthAvailable false, not as a gRPC error.
    /// </summary>
    public override async Task<StatusResponse> GetStatus(StatusRequest request, ServerCallContext context)
    {
        using IServiceScope scope = _serviceProvider.CreateScope();
        IMoveConfigsService configsService = scope.ServiceProvider.GetRequiredService<IMoveConfigsService>();
        DbContextProxy<FileTransferContext> dbProxy = scope.ServiceProvider.GetRequiredService<DbContextProxy<FileTransferContext>>();
        IWebSocketClientService authService = scope.ServiceProvider.GetRequiredService<IWebSocketClientService>();

        var configs = await configsService.GetMoveConfigs();
        var configList = configs.Values.ToList();
        // Both id lists include disabled configs, so packages of disabled configs still count;
        // only the SourceConfigs and DestinationConfigs totals below skip disabled ones.
        var sourceIds = configList.Where(c => c.IsSource).Select(c => c.Guid).ToList();
        var destinationIds = configList.Where(c => !c.IsSource).Select(c => c.Guid).ToList();

        (int inProgress, int finished, int errors) = await dbProxy.ExecuteAsync(async db =>
        {
            // A package counts as in progress or finished by its config's role: for a source,
            // metadata upload; for a destination, download. A package whose LorriNoId matches no
            // current config is counted in neither.
            int ip = await db.Packages.CountAsync(p =>
                (sourceIds.Contains(p.LorriNoId) && !p.FinishedUploadingMetadata) ||
                (destinationIds.Contains(p.LorriNoId) && !p.FinishedDownloading));
            int fin = await db.Packages.CountAsync(p =>
                (sourceIds.Contains(p.LorriNoId) && p.FinishedUploadingMetadata) ||
                (destinationIds.Contains(p.LorriNoId) && p.FinishedDownloading));
            // The error count ignores config role, so a package with error files is counted here
            // and also in one of the two counts above.
            int err = await db.Packages.CountAsync(p => p.ErrorFiles.Any());
            return (ip, fin, err);
        });

        bool auth;
        try
        {
            // Cheap probe: routes through the token cache, doesn't force a refresh.
            await authService.GetToken();
            auth = true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Auth token probe failed");
            auth = false;
        }

        // Version and ClientUrl fall back to empty strings because protobuf string fields cannot
        // be set to null.
        return new StatusResponse
        {
            Version = typeof(CliGrpcServer).Assembly.GetName().Version?.ToString() ?? "",
            AuthAvailable = auth,
            SourceConfigs = configList.Count(c => c.IsSource && !c.Disabled),
            DestinationConfigs = configList.Count(c => !c.IsSource && !c.Disabled),
            PackagesInProgress = inProgress,
            PackagesFinished = finished,
            PackagesWithErrors = errors,
            ClientUrl = Program.ApplicationOptions?.LinkClientUrl ?? "",
        };
    }

    /// <summary>
    /// Maps each stored config to its gRPC message, turning null Name and Location into empty
    /// strings and the location type enum into its name.
    /// </summary>
    public override async Task<ListConfigsResponse> ListConfigs(ListConfigsRequest request, ServerCallContext context)
    {
        using IServiceScope scope = _serviceProvider.CreateScope();
        IMoveConfigsService configsService = scope.ServiceProvider.GetRequiredService<IMoveConfigsService>();
        var configs = await configsService.GetMoveConfigs();

        var response = new ListConfigsResponse();
        foreach (var c in configs.Values)
        {
            // Disabled configs are skipped unless the request opts in with IncludeDisabled.
            if (!request.IncludeDisabled && c.Disabled)
                continue;
            response.Configs.Add(new LorriNo.Move.Client.Grpc.MoveConfig
            {
                Guid = c.Guid.ToString(),
                Name = c.Name ?? "",
                Location = c.Location ?? "",
                IsSource = c.IsSource,
                Disabled = c.Disabled,
                SourceLocationType = c.SourceLocationType.ToString(),
            });
        }
        return response;
    }

    /// <summary>
    /// Only signals the config service that new configuration is available and returns at once, so
    /// Success true means the poll was triggered, not that it finished.
    /// </summary>
    public override Task<ReloadConfigsResponse> ReloadConfigs(ReloadConfigsRequest request, ServerCallContext context)
    {
        using IServiceScope serviceScope = _serviceProvider.CreateScope();
        ConfigService svc = serviceScope.ServiceProvider.GetRequiredService<ConfigService>();
        svc.NewConfigurationAvailable();
        return Task.FromResult(new ReloadConfigsResponse { Success = true, Message = "Configuration poll triggered." });
    }

    /// <summary>
    /// Validates the filter before opening a scope, so a bad filter costs no database work and
    /// fails the call with InvalidArgument.
    /// </summary>
    public override async Task<ListPackagesResponse> ListPackages(ListPackagesRequest request, ServerCallContext context)
    {
        // A Max of zero or below falls back to 50; positive values are used as given.
        int max = request.Max > 0 ? request.Max : _defaultMaxRows;
        // An empty or whitespace filter means All; parsing ignores case, so "errors" selects
        // Errors.
        string filterRaw = string.IsNullOrWhiteSpace(request.StateFilter) ? "All" : request.StateFilter;
        if (!Enum.TryParse(filterRaw, ignoreCase: true, out PackagesStateFilter filter))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument,
                $"Unknown state_filter '{request.StateFilter}'. Expected one of: {string.Join(", ", Enum.GetNames<PackagesStateFilter>())}."));
        }

        using IServiceScope scope = _serviceProvider.CreateScope();
        DbContextProxy<FileTransferContext> dbProxy = scope.ServiceProvider.GetRequiredService<DbContextProxy<FileTransferContext>>();
        IMoveConfigsService configsService = scope.ServiceProvider.GetRequiredService<IMoveConfigsService>();

        var configs = await configsService.GetMoveConfigs();
        var sourceIds = configs.Values.Where(c => c.IsSource).Select(c => c.Guid).ToList();
        var destinationIds = configs.Values.Where(c => !c.IsSource).Select(c => c.Guid).ToList();

        // The id lists are captured into the query, so the state filters use the same
        // source/destination rule as GetStatus.
        List<Package> page = await dbProxy.ExecuteAsync(async db =>
        {
            // Acknowledged, Files and ErrorFiles are loaded eagerly because the mapping below
            // reads all three after the database call has returned.
            IQueryable<Package> query = db.Packages
                .Include(p => p.Acknowledged)
                .Include(p => p.Files)
                .Include(p => p.ErrorFiles);

            query = filter switch
            {
                PackagesStateFilter.InProgress => query.Where(p =>
                    (sourceIds.Contains(p.LorriNoId) && !p.FinishedUploadingMetadata) ||
                    (destinationIds.Contains(p.LorriNoId) && !p.FinishedDownloading)),
                PackagesStateFilter.Finished => query.Where(p =>
                    (sourceIds.Contains(p.LorriNoId) && p.FinishedUploadingMetadata) ||
                    (destinationIds.Contains(p.LorriNoId) && p.FinishedDownloading)),
                PackagesStateFilter.Errors => query.Where(p => p.ErrorFiles.Any()),
                _ => query, // All
            };

            // Newest packages first, then cut to max; AsSplitQuery loads the two collection
            // includes in separate queries instead of one joined result that repeats each package
            // row per file.
            return await query
                .OrderByDescending(p => p.Timestamp)
                .Take(max)
                .AsSplitQuery()
                .ToListAsync();
        });

        var response = new ListPackagesResponse();
        foreach (var p in page)
        {
            // The timestamp is sent in round-trip ("o") format, and a package with no Acknowledged
            // entry reports "None".
            response.Packages.Add(new LorriNo.Move.Client.Grpc.Package
            {
                Guid = p.Guid.ToString(),
                LorriNoId = p.LorriNoId.ToString(),
                TimestampUtc = p.Timestamp.ToUniversalTime().ToString("o"),
                FinishedUploadingMetadata = p.FinishedUploadingMetadata,
                FinishedDownloading = p.FinishedDownloading,
                FileCount = p.Files?.Count() ?? 0,
                ErrorFileCount = p.ErrorFiles?.Count() ?? 0,
                AcknowledgedStatus = p.Acknowledged?.OnServerStatus.ToString() ?? "None",
            });
        }
        return response;
    }

    /// <summary>
    /// Unlike ListPackages, bad input and missing records are reported through Cancelled false and
    /// a message rather than an RpcException.
    /// </summary>
    public override async Task<CancelTransferResponse> CancelTransfer(CancelTransferRequest request, ServerCallContext context)
    {
        if (!Guid.TryParse(request.PackageGuid, out Guid packageGuid))
        {
            return new CancelTransferResponse { Cancelled = false, Message = "Invalid package_guid" };
        }

        using IServiceScope scope = _serviceProvider.CreateScope();
        DbContextProxy<FileTransferContext> dbProxy = scope.ServiceProvider.GetRequiredService<DbContextProxy<FileTransferContext>>();
        ICancelTransmissionService cancelService = scope.ServiceProvider.GetRequiredService<ICancelTransmissionService>();
        IMoveConfigsService configsService = scope.ServiceProvider.GetRequiredService<IMoveConfigsService>();

        // Only the package row is read; its LorriNoId then picks the config that decides upload or
        // download.
        var package = await dbProxy.ExecuteAsync(db =>
            db.Packages.FirstOrDefaultAsync(p => p.Guid == packageGuid));
        if (package is null)
        {
            return new CancelTransferResponse { Cancelled = false, Message = $"Package {packageGuid} not found" };
        }

        Guid configId = package.LorriNoId;
        var configs = await configsService.GetMoveConfigs();
        // The package's LorriNoId is used as the config key. The config's IsSource decides
        // whether an upload or a download is cancelled.
        if (!configs.TryGetValue(configId, out MoveConfig? source))
        {
            return new CancelTransferResponse { Cancelled = false, Message = $"Config {configId} not found for package {packageGuid}" };
        }

        bool isSource = source.IsSource;
        // The cancel is not tied to the client's call token, so a CLI that disconnects does not
        // abort it halfway.
        CancellationToken ct = CancellationToken.None;

        try
        {
            // The cancelling flag is set only after the cancel call returns; if that call throws,
            // the catch below returns the exception text and the flag stays unset.
            if (isSource)
                await cancelService.CancelUploadPackage(configId, packageGuid, ct);
            else
                await cancelService.CancelDownloadPackage(configId, packageGuid, ct);
            // A transfer of the package that is running now stops at its next chunk.
            cancelService.SetPackageCancelling(configId, packageGuid, isSource ? CancelPackageType.Upload : CancelPackageType.Download);

            return new CancelTransferResponse
            {
                Cancelled = true,
                Message = $"Cancelled {(isSource ? "upload" : "download")}",
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cancel transfer {PackageGuid}", packageGuid);
            return new CancelTransferResponse { Cancelled = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Reads task errors and error files as two independent lists, each sorted newest first and
    /// each limited to max, so a response can hold up to twice max entries.
    /// </summary>
    public override async Task<ListErrorsResponse> ListErrors(ListErrorsRequest request, ServerCallContext context)
    {
        using IServiceScope scope = _serviceProvider.CreateScope();
        DbContextProxy<FileTransferContext> dbProxy = scope.ServiceProvider.GetRequiredService<DbContextProxy<FileTransferContext>>();

        int max = request.Max > 0 ? request.Max : _defaultMaxRows;

        var (taskErrors, errorFiles) = await dbProxy.ExecuteAsync(async db =>
        {
            var te = await db.TaskErrors
                .OrderByDescending(e => e.CreatedTime)
                .Take(max)
                .ToListAsync();
            var ef = await db.ErrorFiles
                .OrderByDescending(e => e.ModTime)
                .Take(max)
                .ToListAsync();
            return (te, ef);
        });

        // Null error texts and file names become empty strings, and both time fields are sent in
        // round-trip format after conversion to UTC.
        var response = new ListErrorsResponse();
        foreach (var e in taskErrors)
        {
            response.TaskErrors.Add(new LorriNo.Move.Client.Grpc.TaskError
            {
                ConfigId = e.ConfigComputedId.ToString(),
                ErrorCode = e.ErrorCode.ToString(),
                ErrorText = e.ErrorText ?? "",
                IsSource = e.IsSource,
                TimestampUtc = e.CreatedTime.ToUniversalTime().ToString("o"),
            });
        }
        foreach (var e in errorFiles)
        {
            response.ErrorFiles.Add(new ErrorFileEntry
            {
                FileName = e.Name ?? "",
                ErrorCode = e.ErrorCode.ToString(),
                ErrorText = e.ErrorText ?? "",
                TimestampUtc = e.ModTime.ToUniversalTime().ToString("o"),
            });
        }
        return response;
    }

    /// <summary>
    /// Streams the last lines of the newest log file, filtered by severity. A missing logs folder
    /// or no matching file ends the stream with no lines and no error.
    /// </summary>
    public override async Task TailLogs(TailLogsRequest request, IServerStreamWriter<LogLine> responseStream, ServerCallContext context)
    {
        // Zero or negative Lines gives 100; larger requests are capped at _maxTailLines.
        int lines = request.Lines > 0 ? Math.Min(request.Lines, _maxTailLines) : 100;

        // Discover the current log file from disk: the most recently written
        // Move-Client-*.log file in the logs folder.
        string logsRoot = Path.Combine(Program.GetContentRoot(), "logs");
        if (!Directory.Exists(logsRoot))
            return;

        // The newest file is picked by last write time, not by the date in its name.
        var latest = new DirectoryInfo(logsRoot)
            .GetFiles("Move-Client-*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();
        if (latest is null)
            return;

        // Cheap tail: read the last N*average-line-length bytes and keep the last
        // N lines. Avoids streaming the whole multi-MB log file.
        string[] tail;
        // FileShare.ReadWrite lets the file be opened while the logger still has it open for
        // writing.
        using (var fs = new FileStream(latest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // For 100 lines the read starts 30000 bytes before the end; a file shorter than that
            // gives a negative value, clamped to 0, so the whole file is read.
            long approxBytes = Math.Max(0, fs.Length - lines * _averageLogLineBytes);
            fs.Seek(approxBytes, SeekOrigin.Begin);
            using var reader = new StreamReader(fs);
            // Works as a ring of the last `lines` lines: once full, the oldest line is dropped
            // before each new one is added.
            var buffer = new Queue<string>(lines);
            string? line;
            while ((line = await reader.ReadLineAsync(context.CancellationToken)) != null)
            {
                if (buffer.Count == lines) buffer.Dequeue();
                buffer.Enqueue(line);
            }
            tail = buffer.ToArray();
        }

        // Serilog log file format: "2026-05-21 14:23:45.123 +02:00 [INF] MessageTemplate".
        // Extract the level by looking between the first '[' and ']', and the timestamp
        // from the leading characters of the line.
        foreach (var line in tail)
        {
            // Carriage returns left by CRLF line endings are removed, and blank lines are skipped
            // before any parsing.
            string trimmed = line.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            string level = ExtractLevel(trimmed);
            // LogLevel runs from Trace 0 to Critical 5, with None 6 for an unknown tag. With
            // MinSeverity 3, WRN, ERR and FTL lines are sent, and so are lines with no recognised
            // tag, since they rank as 6.
            int severity = (int)ToLogLevel(level);
            if (severity < request.MinSeverity) continue;

            await responseStream.WriteAsync(new LogLine
            {
                TimestampUtc = ExtractTimestamp(trimmed).ToString("o"),
                Severity = severity,
                Message = trimmed,
            }, context.CancellationToken);
        }
    }

    /// <summary>
    /// Refreshes the token only and leaves the running WebSocket untouched; a failed refresh comes
    /// back as Triggered false with the exception message.
    /// </summary>
    public override async Task<ReconnectResponse> ReconnectWebSocket(ReconnectRequest request, ServerCallContext context)
    {
        using IServiceScope scope = _serviceProvider.CreateScope();
        IWebSocketClientService auth = scope.ServiceProvider.GetRequiredService<IWebSocketClientService>();

        try
        {
            // Trigger an unconditional token refresh. The existing socket's next
            // reconnect attempt will pick up the new token and re-dial. This is
            // the lightest-weight reconnect lever: don't touch the stable
            // WebSocket loop, force the next dial to authenticate freshly.
            await auth.GetToken(forceRefresh: true);
            return new ReconnectResponse
            {
                Triggered = true,
                Message = "Auth token refreshed; next WebSocket attempt will re-authenticate.",
            };
        }
        catch (Exception ex)
        {
            return new ReconnectResponse { Triggered = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Maps Serilog's three-letter level tags to LogLevel; any other text, including the empty
    /// string from ExtractLevel, becomes None.
    /// </summary>
    private static LogLevel ToLogLevel(string serilogAbbr) => serilogAbbr switch
    {
        "VRB" => LogLevel.Trace,
        "DBG" => LogLevel.Debug,
        "INF" => LogLevel.Information,
        "WRN" => LogLevel.Warning,
        "ERR" => LogLevel.Error,
        "FTL" => LogLevel.Critical,
        _ => LogLevel.None,
    };

    /// <summary>
    /// Takes the text between the first '[' and the next ']' after it, so "... [INF] msg" gives
    /// "INF". With no '[' or no closing ']' after it, the result is an empty string.
    /// </summary>
    private static string ExtractLevel(string line)
    {
        int open = line.IndexOf('[');
        int close = open >= 0 ? line.IndexOf(']', open + 1) : -1;
        return (open < 0 || close <= open) ? "" : line.Substring(open + 1, close - open - 1).Trim();
    }

    /// <summary>
    /// Parses the first 20 characters of the line in the universal sortable ("u")
    /// format. Returns utcnow when not parseable so a malformed line still ships
    /// rather than failing the whole tail call.
    /// </summary>
    private static DateTime ExtractTimestamp(string line)
    {
        // Lines shorter than _serilogTimestampLength skip the parse and get the current UTC time.
        if (line.Length >= _serilogTimestampLength && DateTime.TryParseExact(
            line.AsSpan(0, _serilogTimestampLength),
            "u",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var ts))
        {
            return ts;
        }
        return DateTime.UtcNow;
    }
}
