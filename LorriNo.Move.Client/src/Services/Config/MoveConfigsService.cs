/*
 * Reads task configurations from the LanvoTec platform as raw JSON and turns each into a
 * MoveConfig. Fields that plain deserialization cannot fill are set by hand from the JSON nodes,
 * each with a fallback value. Each task's source and backup locations are then checked before the
 * task is returned. The error service records each rejection, clears the InvalidConfig error of a
 * task that passes, and gets the full set of platform task ids at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using LanvoTec.Services.DigitalPlaformClient;
using LorriNo.Move.Client.Models;
using LorriNo.Move.Client.Models.Enums;
using LorriNo.Move.Client.Services.ErrorService;
using LorriNo.Move.Client.Services.MoveServer.Dto;

namespace LorriNo.Move.Client.Services.Config;

public class MoveConfigsService : IMoveConfigsService
{
    private readonly IServiceProvider _services;
    private readonly IErrorService _errorService;
    private readonly ILogger<MoveConfigsService> _logger;
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys such as "packageLimit" bind to PascalCase
    /// MoveConfig properties.
    /// </summary>
    private JsonSerializerOptions _options = new() { PropertyNameCaseInsensitive = true };

    public MoveConfigsService(IServiceProvider services, IErrorService errorService, ILogger<MoveConfigsService> logger)
    {
        _services = services;
        _errorService = errorService;
        _logger = logger;
    }
    
    /// <summary>
    /// Loads every LorriNo.Move task, fills in defaults, and returns only the tasks that pass the
    /// location checks, keyed by task Guid. A task that fails one check gets a saved InvalidConfig
    /// error and is left out; later checks are skipped for it.
    /// </summary>
    public async Task<Dictionary<Guid, MoveConfig>> GetMoveConfigs()
    {
        // Each call gets its own scope, and the platform client is resolved from it. The client is
        // disposed with the scope when the method returns.
        using var scope = _services.CreateScope();
        var platformClientApi = scope.ServiceProvider.GetRequiredService<ILanvoTecClientService>();
        Dictionary<Guid, JsonObject> dpConfigs = await platformClientApi.GetConfigs("LorriNo.Move");

        var moveConfigs = new Dictionary<Guid, MoveConfig>();
        foreach (var (guid, config) in dpConfigs)
        {
            MoveConfig? moveConfig = null;
            string? invalidLocationPath = null;
            string? invalidBackupLocationPath = null;
            moveConfig = JsonSerializer.Deserialize<MoveConfig>(config, _options)!;
            // The id comes from the dictionary key, which overrides any id read from the JSON
            // body.
            moveConfig.Guid = guid;
            // The default is 3 GiB: 3 * 1024L * 1024 * 1024 = 3,221,225,472 bytes. The 1024L makes
            // the product long before it can overflow int.
            moveConfig.PackageLimit = config["packageLimit"] == null ? 3 * 1024L * 1024 * 1024 : JsonSerializer.Deserialize<long>(config["packageLimit"], _options);
            moveConfig.NumberOfFilesLimit = config["numberOfFilesLimit"] == null ? 1000 : JsonSerializer.Deserialize<int>(config["numberOfFilesLimit"], _options);
            moveConfig.IncludeGlobs = JsonSerializer.Deserialize<string[]>(config["filter"]!["includeGlobs"], _options) ?? new[] { "**/*" };
            moveConfig.ExcludeGlobs = JsonSerializer.Deserialize<string[]>(config["filter"]!["excludeGlobs"], _options) ?? Array.Empty<string>();
            // Age is stored as a TimeSpan. If "filter" or "minimumAgeInSeconds" is absent, it
            // becomes TimeSpan.Zero; 90 becomes 1 minute 30 seconds.
            moveConfig.MinimumAgeInSeconds = TimeSpan.FromSeconds((config["filter"] == null ? null : config["filter"]!["minimumAgeInSeconds"] == null ? null : (int?)JsonSerializer.Deserialize<int>(config["filter"]!["minimumAgeInSeconds"], _options)) ?? default);
            moveConfig.MaxFileSize = config["filter"] == null ? null : config["filter"]!["maxFileSize"] == null ? null : JsonSerializer.Deserialize<long?>(config["filter"]!["maxFileSize"], _options);

            // An empty include list is treated like a missing one, so a task never ends up
            // matching no files because of zero include globs.
            if (!moveConfig.IncludeGlobs.Any())
            {
                moveConfig.IncludeGlobs = ["**/*"];
            }

            // A buffer size of zero, as left when the key is absent, is replaced with 4096.
            moveConfig.BufferSize = moveConfig.BufferSize == 0 ? 4096 : moveConfig.BufferSize;

            moveConfig.SourceLocationType = LocationType.Local;
            // Deserializing to object only tests that the key is present with a non-null value.
            // The WindowsShareLocation already filled by deserialization is then given credentials
            // read straight from the raw JSON strings; each credential is null when its key is
            // absent.
            if (JsonSerializer.Deserialize<object?>(config["locationWindowsShare"], _options) != null)
            {
                moveConfig.SourceLocationType = LocationType.WindowsShare;
                moveConfig.WindowsShareLocation.Credentials = new WindowsShareCredentials
                {
                    Domain = config["locationWindowsShare"]?["domain"]?.ToString(),
                    Password = config["locationWindowsShare"]?["password"]?.ToString(),
                    Username = config["locationWindowsShare"]?["username"]?.ToString(),
                };
            }

            if (JsonSerializer.Deserialize<object?>(config["transferRules"], _options) != null)
            {
                // Each flag that is missing or null reads as false.
                moveConfig.TransferRules = new TransferRules
                {
                    EnableProviders = config["transferRules"]!["enableProviders"]?.Deserialize<bool>(_options) ?? false,
                    BlockOnNoProviders = config["transferRules"]!["blockOnNoProviders"]?.Deserialize<bool>(_options) ?? false,
                    BlockOnUnknownProvider = config["transferRules"]!["blockOnUnknownProvider"]?.Deserialize<bool>(_options) ?? false
                };
                var providers = JsonSerializer.Deserialize<Guid[]>(config["transferRules"]!["providers"], _options) ?? Array.Empty<Guid>();
                // Provider ids from the JSON are wrapped in Provider objects; only ProviderId is
                // set.
                moveConfig.TransferRules.Providers = providers.Select(x => new Provider { ProviderId = x }).ToArray();
            }

            if (moveConfig.UseBackup)
            {
                // UseBackup requires a "backupLocation" object in the JSON. A missing "type" is
                // stored as Local.
                var backupLocationType = JsonSerializer.Deserialize<LocationType?>(config["backupLocation"]!["type"], _options);
                moveConfig.BackupLocation = new BackupLocation
                {
                    Type = backupLocationType ?? LocationType.Local,
                    Location = JsonSerializer.Deserialize<string?>(config["backupLocation"]!["path"], _options),
                };

                // This compares the nullable value read from the JSON, so a missing type never
                // takes the share branch.
                if (backupLocationType == LocationType.WindowsShare)
                {
                    // Credentials are then overwritten from the raw "windowsShare" fields, as for
                    // the source share.
                    moveConfig.BackupLocation.WindowsShareLocation = JsonSerializer.Deserialize<WindowsShareLocation>(config["backupLocation"]!["windowsShare"], _options);
                    moveConfig.BackupLocation.WindowsShareLocation.Credentials = new WindowsShareCredentials
                    {
                        Domain = config["backupLocation"]!["windowsShare"]?["domain"]?.ToString(),
                        Password = config["backupLocation"]!["windowsShare"]?["password"]?.ToString(),
                        Username = config["backupLocation"]!["windowsShare"]?["username"]?.ToString(),
                    };
                }
            }

            // check forbidden paths
            if (!moveConfig.Location.IsValidLocation(out invalidLocationPath))
            {
                // The out value from IsValidLocation is the forbidden path that matched, and it
                // goes into the saved message.
                await _errorService.SaveTaskError(
                    guid,
                    TaskErrorCode.InvalidConfig,
                    $"Location {moveConfig.Location} is inside forbidden path {invalidLocationPath}.",
                    moveConfig.IsSource);
                _logger.LogError(
                    "Location does not conform to the expected rules for {ConfigId}; Location is invalid; Location: {Location}, Forbidden Path: {ForbiddenPath}",
                    moveConfig.Guid,
                    moveConfig.Location,
                    invalidLocationPath);
                // The task is skipped, so it is missing from the result and its InvalidConfig
                // error stays in place.
                continue;
            }

            // The backup path is only checked for source tasks. When UseBackup is on, the backup
            // path is assumed to be set.
            if (moveConfig.IsSource && moveConfig.UseBackup && !moveConfig.BackupLocation.Location!.IsValidLocation(out invalidBackupLocationPath))
            {
                await _errorService.SaveTaskError(
                    guid,
                    TaskErrorCode.InvalidConfig,
                    $"Backup location {moveConfig.BackupLocation.Location} is inside forbidden path {invalidBackupLocationPath}.",
                    moveConfig.IsSource);
                _logger.LogError(
                    "Backup location does not conform to the expected rules for {ConfigId}; Backup location is invalid; Backup location: {Location}, Forbidden Path: {ForbiddenPath}",
                    moveConfig.Guid,
                    moveConfig.BackupLocation.Location,
                    invalidBackupLocationPath);
                continue;
            }

            // Both sides are compared as effective paths: the local path, or the share converted
            // to a path. This lets a local source be compared with a share backup and the other
            // way round.
            if (moveConfig.IsSource && moveConfig.UseBackup && (moveConfig.SourceLocationType == LocationType.Local ? moveConfig.Location : moveConfig.WindowsShareLocation.ConvertWindowsShareToPath()).IsLocationEqual(moveConfig.BackupLocation.Type == LocationType.Local ? moveConfig.BackupLocation.Location : moveConfig.BackupLocation.WindowsShareLocation.ConvertWindowsShareToPath()))
            {
                // These recompute the same two paths, only for the error text and the log.
                var location = moveConfig.SourceLocationType == LocationType.Local ? moveConfig.Location : moveConfig.WindowsShareLocation.ConvertWindowsShareToPath();
                var backupLocation = moveConfig.BackupLocation.Type == LocationType.Local ? moveConfig.BackupLocation.Location : moveConfig.BackupLocation.WindowsShareLocation.ConvertWindowsShareToPath();
                await _errorService.SaveTaskError(
                    guid,
                    TaskErrorCode.InvalidConfig,
                    $"Backup location {backupLocation} is either equal or subfolder of the primary location {location}",
                    moveConfig.IsSource);
                _logger.LogError(
                    "Backup location does not conform to the expected rules for {ConfigId}; Backup location is invalid; Backup location {backupLocation} is equal to the primary location {location}",
                    moveConfig.Guid,
                    backupLocation,
                    location);
                continue;
            }
            
            // A task that now passes every check clears any earlier InvalidConfig error, so a
            // corrected config resolves it on the next load.
            await _errorService.ReportTaskErrorResolved(
                guid,
                moveConfig.IsSource,
                CancellationToken.None,
                [TaskErrorCode.InvalidConfig]);
            
            moveConfigs.Add(guid, moveConfig);
        }

        // Every id the platform returned is passed here, including ids of tasks rejected above.
        await _errorService.RemoveErrorsForDeletedConfigs(dpConfigs.Keys.ToArray());

        // The count covers only the configs that passed validation.
        _logger.LogTrace($"Got {moveConfigs.Count} move configs");

        return moveConfigs;
    }
}
