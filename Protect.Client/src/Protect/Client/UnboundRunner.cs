using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Protect.Client.Exceptions;
using System.Net.NetworkInformation;
using System.Threading;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Net;

namespace Protect.Client;

public class UnboundRunner
{
    /// <summary>
    /// Limits both the control-port probes in Run and the attempts UpdateRunningConfig makes after
    /// exceptions other than UnboundException.
    /// </summary>
    const int maxRetries = 3;
    
    private readonly ILogger<UnboundRunner> _logger;
    /// <summary>
    /// Base URL read from the "ShipClientUrl" setting; every UnboundConfig fetch takes it.
    /// </summary>
    private readonly string configServer;
    /// <summary>
    /// Filled by UpdateConfiguration and written into ship.json on each full restart; a null value
    /// is replaced by a placeholder there.
    /// </summary>
    private string? installationId;
    private string? privateKey;
    /// <summary>
    /// Last configuration applied without error; null means nothing is applied yet, which forces a
    /// full restart and a rebuild of every list on the next apply.
    /// </summary>
    private UnboundConfig? activeConfiguration;
    /// <summary>
    /// Most recently fetched configuration; after a failed apply it is set back to
    /// activeConfiguration so the last good one can be reapplied.
    /// </summary>
    private UnboundConfig? latestConfiguration;
    /// <summary>
    /// Whether the running instance has had the tier forward applied; an instance that Run starts
    /// has not.
    /// </summary>
    private bool tierApplied;
    /// <summary>
    /// Every status probe, stop request and live change goes through this control-port client
    /// rather than through the process handle.
    /// </summary>
    private readonly UnboundRemoteController unboundController;

    /// <summary>
    /// The process Run started, or null when none; Stop disposes it and sets it back to null.
    /// </summary>
    private Process? unboundInstance { get; set; }
    public UnboundRunner(ILogger<UnboundRunner> logger, IConfiguration configuration)
    {
        _logger = logger;
        configServer = configuration["ShipClientUrl"];
        unboundController = new UnboundRemoteController(){
            server = "127.0.0.1",
            port = 25353,
            logger = _logger
        };
    }
    
    /// <summary>
    /// Any instance this runner already holds is stopped first. After that, startup failure never
    /// throws: it logs an error, stops the process and returns, so callers must check IsRunning or
    /// IsActive.
    /// </summary>
    public void Run(bool fallback = false)
    {
        _logger.LogInformation("Starting Unbound");
        // fallback selects service_fallback.conf from the Server folder under the content root;
        // otherwise service.conf is used.
        var config = Path.Combine(Program.GetContentRoot(), "Server", fallback ? "service_fallback.conf" : "service.conf");

        if (unboundInstance != null)
        {
            _logger.LogInformation("Unbound already running, shutting down now");
            Stop();
            
        }

        // The binary is "unbound" on Linux and "unbound.exe" on other platforms.
        var instanceName = $"unbound{(RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "" : ".exe")}";
        _logger.LogTrace(instanceName);
        // Process names carry no extension, so the search leaves the ".exe" out.
        var processName = Path.GetFileNameWithoutExtension(instanceName);

        // This kills every process with the name, including any this runner did not start. If one
        // Kill throws, the remaining processes are left alone, and startup goes on anyway.
        if (Process.GetProcessesByName(processName).Count() > 0)
        {
            _logger.LogDebug("Found {UnboundCount} other unbound instance(s) running. Trying to kill them now.", Process.GetProcessesByName(processName).Count().ToString());
            try
            {
                foreach (var p in Process.GetProcessesByName(processName))
                {
                    p.Kill();
                }
                _logger.LogDebug("Success, starting our instance now");
            }
            catch {
                _logger.LogDebug("Unable to kill");
            }
        }

        // Only UDP listeners on port 53 are checked, and a match only logs; startup still
        // proceeds.
        if (IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(p => p.Port == 53)) {
            _logger.LogError("Port 53 detected as already in use, Unbound will likely fail to start or misbehave");
        }

        _logger.LogDebug("Starting Unbound with redirect");

        unboundInstance = new Process();
        unboundInstance.StartInfo.FileName = Path.Combine(Program.GetContentRoot(), "Server", instanceName);
        // The path is quoted so a content root containing spaces still reaches Unbound as a single
        // -c argument.
        unboundInstance.StartInfo.Arguments =  "-c \"" + config + "\"";
        unboundInstance.StartInfo.UseShellExecute = false;
        // Redirection requires UseShellExecute false. The handlers are attached before Start, and
        // asynchronous reading begins right after it, so both streams are drained line by line
        // into the log.
        unboundInstance.StartInfo.RedirectStandardOutput = true;
        unboundInstance.StartInfo.RedirectStandardError = true;
        unboundInstance.OutputDataReceived += new DataReceivedEventHandler(UnboundLogHandler);
        unboundInstance.ErrorDataReceived += new DataReceivedEventHandler(UnboundLogHandler);
        unboundInstance.Start();
        // A freshly started instance has no tier forward yet, so the next UpdateRunningConfig will
        // do a full restart even when the tier addresses are unchanged.
        tierApplied = false;
        unboundInstance.BeginOutputReadLine();
        unboundInstance.BeginErrorReadLine();

        
        // Each failed Status call waits 100 × n² ms, where n is the attempt number. With
        // maxRetries 3 the waits are 100, 400 and 900 ms, after which retry reaches 0 and the loop
        // ends. A successful probe breaks out while retry is still above 0.
        var retry = maxRetries;
        while (retry > 0)
        {
            try
            {
                _logger.LogInformation("Unbound Status: " + unboundController.Status());
            }
            catch {
                retry -= 1;
                var currentRetry = maxRetries - retry;
                _logger.LogInformation("Unbound not yet up " + currentRetry + "/" + maxRetries);
                Thread.Sleep(100 * (int)Math.Pow(currentRetry, 2)); // wie man sn Backoff-algorithmus schreibt
                continue;
            }
            break;
        }
        // retry is 0 only when every probe threw; Stop then kills and discards the process, so
        // IsRunning reports false afterwards.
        if (retry == 0)
        {
            _logger.LogError("Unable to start Unbound or communicate with the instance, giving up");
            Stop();
            return;
        }
    }

    /// <summary>
    /// Runs for each line Unbound writes to stdout or stderr; both streams log at information level
    /// with the same prefix.
    /// </summary>
    private void UnboundLogHandler(object sendingProcess,  DataReceivedEventArgs outLine)
    {
        _logger.LogInformation("Message from Unbound: " + outLine.Data);
    }

    /// <summary>
    /// Reports whether the held process is alive, not whether it answers. WaitForExit(0) returns at
    /// once, and once the process has exited every call logs its exit time and code again.
    /// </summary>
    public bool IsRunning()
    {
        if (unboundInstance == null) { 
            _logger.LogDebug("Unbound is not running: hasInstance: {HasInstance}", unboundInstance != null);
            return false;
        }
        var exited = unboundInstance.WaitForExit(0);
        if (exited) { 
            _logger.LogDebug("Unbound shut down at: {ExitTime}, with code {ExitCode}", unboundInstance.ExitTime, unboundInstance.ExitCode);
        } 
        return !exited;
    }
    
    /// <summary>
    /// Succeeds whenever something answers Status on the control port, whether or not this runner
    /// started it; any exception counts as not active.
    /// </summary>
    public bool IsActive()
    {
        try {
            unboundController.Status();
            return true;
        } catch (Exception exception) {
            _logger.LogDebug("Unbound not responding:");
            _logger.LogTrace(exception.StackTrace);
            _logger.LogDebug(exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Does nothing unless the held process is still alive. It first asks Unbound to stop over the
    /// control port and kills the process if that call throws. It then polls IsRunning in a tight
    /// loop, kills after the deadline, and spins again until the exit is observed before disposing.
    /// </summary>
    public void Stop()
    {
        if (IsRunning()) 
        {
            _logger.LogInformation("Stopping Unbound");
            try {
                unboundController.Stop();
            } catch {
                _logger.LogInformation("Unbound not responding, forcing it down");
                unboundInstance!.Kill();
            }
            // Whole-second Unix timestamps are used, so the kill happens once the difference
            // exceeds 45, i.e. after roughly 45 to 46 seconds.
            var unixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            while (IsRunning()) { 
                var unixTimestampNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (unixTimestampNow - unixTimestamp > 45)
                {
                    unboundInstance!.Kill();
                    break;
                }
            }
            while(IsRunning()) { }
            unboundInstance!.Dispose();
            unboundInstance = null;
        }
    }
    /// <summary>
    /// Returns true when the fetched configuration differs from the applied one by ==, so the
    /// result depends on how UnboundConfig defines equality. Only WebException is caught; any other
    /// fetch error propagates to the caller.
    /// </summary>
    public bool UpdateConfiguration()
    {
        _logger.LogInformation("Reading configuration from {ConfigPath}", configServer + "/config/service/GarratoProtect");
        try {
            // The fields are cleared first so that the catch can tell which fetch failed: the
            // fetches run in order ID, key, configuration, and the first field still null names
            // the failing step.
            installationId = null;
            privateKey = null;
            latestConfiguration = null;
            installationId = UnboundConfig.InstallationId(configServer);
            privateKey = UnboundConfig.PrivateKey(configServer);
            latestConfiguration = UnboundConfig.Get(configServer, _logger);
            _logger.LogInformation("Got installation ID {InstallationID}", installationId);
            _logger.LogInformation("Got private key");
            _logger.LogInformation("Got configuration {Configuration}", latestConfiguration);
        } catch (WebException exception) {
            if (installationId == null) {
                _logger.LogError("Unable to get installation ID: {ErrorMessage}", exception.Message);
            }
            else if (privateKey == null) {
                _logger.LogError("Unable to get private key: {ErrorMessage}", exception.Message);
            }
            else if (latestConfiguration == null) {
                _logger.LogError("Unable to get configuration: {ErrorMessage}", exception.Message);
            }
        }

        try {
            // When a fetch failed, latestConfiguration is null here, so the comparison is made
            // against null.
            var isEqual = latestConfiguration == activeConfiguration;
            _logger.LogInformation($"Configs are equal: {isEqual}");
            return !isEqual;
        } catch (Exception exception) {
            _logger.LogError(exception, "Could not compare the configurations.");
            throw;
        }
    }

    /// <summary>
    /// Applies latestConfiguration to Unbound. An UnboundException rolls back to the active
    /// configuration, or starts the fallback server when none is known; any other exception is
    /// retried up to three times before stopping and falling back. A retry value of -1 marks the
    /// loop as finished, 0 marks it as exhausted.
    /// </summary>
    public void UpdateRunningConfig()
    {
        // retry stays between 1 and 3 while attempts remain; the success path and the
        // UnboundException path both set it to -1, so only the generic catch can drive it to 0.
        var retry = maxRetries;
        while (retry > 0)
        {
            try {
                // With nothing to apply, this throws UnboundException; because activeConfiguration
                // is null too, the catch starts the fallback server.
                if (activeConfiguration == null && latestConfiguration == null)
                {
                    throw new UnboundException("No current or past configuration, unable to start Unbound.");
                }

                // A full restart is needed for the first apply, for an instance started without the
                // tier forward, or when the upstream tier addresses change; list changes are
                // applied live over the control port.
                if (activeConfiguration == null || !tierApplied || latestConfiguration?.DnsFilter?.tier?.primaryIP != activeConfiguration?.DnsFilter?.tier?.primaryIP || latestConfiguration?.DnsFilter?.tier?.secondaryIP != activeConfiguration?.DnsFilter?.tier?.secondaryIP)
                {
                    // The instance is stopped before ship.json is rewritten, so the new process
                    // reads only the new credentials.
                    Stop();
                    var shipFile = Path.Combine(Directory.GetCurrentDirectory(), "Server", "ship.json");
                    if (File.Exists(shipFile))
                    {
                        // The file is deleted before the append-mode writer opens it, so it always
                        // ends up holding exactly one JSON line of the form {"instid":…,"key":…}.
                        File.Delete(shipFile);
                    }
                    using (StreamWriter outputFile = new StreamWriter(shipFile, true))
                    {
                        outputFile.WriteLine(JsonSerializer.Serialize(new ClientInfo()
                        {
                            instid = installationId ?? Guid.Empty.ToString(),
                            key = privateKey ?? ""
                        }));
                        outputFile.Close();
                    }
                    // Run does not throw on failure, so the IsRunning check turns a failed start
                    // into an UnboundException, which leads to a rollback or the fallback server.
                    Run();
                    if(!IsRunning()) {
                        throw new UnboundException("Unable to start Unbound with given configuration");
                    }
                    // The tier forward gets one address when the secondary is null, empty or equal
                    // to the primary, and both addresses otherwise. If the primary is null, no
                    // forward is set, yet tierApplied still becomes true.
                    if (latestConfiguration?.DnsFilter?.tier?.primaryIP != null)
                    {
                        if (latestConfiguration?.DnsFilter?.tier?.secondaryIP == null
                            || latestConfiguration?.DnsFilter?.tier?.secondaryIP == ""
                            || latestConfiguration?.DnsFilter?.tier?.secondaryIP == latestConfiguration.DnsFilter.tier.primaryIP)
                        {
                            unboundController.Forward([latestConfiguration?.DnsFilter?.tier?.primaryIP!]);
                        }
                        else
                        {
                            unboundController.Forward([latestConfiguration.DnsFilter.tier.primaryIP!, latestConfiguration.DnsFilter.tier.secondaryIP!]);
                        }
                        
                        _logger.LogInformation("Applied DnsFilter configuration {ConfigId} last updated {LastUpdate}", latestConfiguration.DnsFilter.id, latestConfiguration.DnsFilter.updatedUtc);
                    } 
                    tierApplied = true;
                }

                // All validation and list changes below apply only to a fetched configuration; the
                // restart branch above has already run by now.
                if (latestConfiguration != null)
                {
                    // Both list checks throw before any live change is made, so a list whose
                    // server is missing causes a rollback rather than a partial update.
                    if (latestConfiguration.DnsFilter?.blacklistServer?.primaryIP == null 
                        && latestConfiguration.DnsFilter?.blacklist != null
                        && latestConfiguration.DnsFilter?.blacklist.Count() != 0)
                    {
                        throw new UnboundException("Unable to add blacklist entries without a blacklist server");
                    }
                    if (latestConfiguration.DnsFilter?.whitelistServer?.primaryIP == null 
                        && latestConfiguration.DnsFilter?.whitelist != null
                        && latestConfiguration.DnsFilter?.whitelist.Count() != 0)
                    {
                        throw new UnboundException("Unable to add whitelist entries without a whitelist server");
                    }
                    // The lists and servers are compared with !=, so whether an unchanged list is
                    // skipped depends on how those types define equality.
                    if (activeConfiguration == null || 
                        activeConfiguration.DnsFilter.blacklist != latestConfiguration.DnsFilter.blacklist ||
                        activeConfiguration.DnsFilter.blacklistServer != latestConfiguration.DnsFilter.blacklistServer)
                    {
                        if (activeConfiguration != null) {
                            // Every old forward zone is removed and each new one added, with the
                            // cache flushed for each name so no stale answers stay cached.
                            // Blacklist entries flush by name, whitelist entries flush by zone.
                            foreach (var blacklist in activeConfiguration.DnsFilter.blacklist!)
                            {
                                unboundController.ForwardRemove(false, blacklist.uri!); // Unsicher ist die Annahme, dass jeder Eintrag bereits entsprechend geändert werden muss
                                unboundController.Flush(blacklist.uri!);
                            }
                        }
                        foreach (var blacklist in latestConfiguration.DnsFilter.blacklist!)
                        {
                            // Each blacklist domain is forwarded to both blacklist server
                            // addresses.
                            unboundController.ForwardAdd(false, blacklist.uri!, [latestConfiguration.DnsFilter.blacklistServer!.primaryIP!, latestConfiguration.DnsFilter.blacklistServer.secondaryIP!]);
                            unboundController.Flush(blacklist.uri!);
                        }
                    }
                    if (activeConfiguration == null || 
                        activeConfiguration.DnsFilter.whitelist != latestConfiguration.DnsFilter.whitelist ||
                        activeConfiguration.DnsFilter.whitelistServer != latestConfiguration.DnsFilter.whitelistServer)
                    {
                        if (activeConfiguration != null) {
                            foreach (var whitelist in activeConfiguration.DnsFilter.whitelist!)
                            {
                                unboundController.ForwardRemove(false, whitelist.uri!);
                                unboundController.FlushZone(whitelist.uri!);
                            }
                        }
                        foreach (var whitelist in latestConfiguration.DnsFilter.whitelist!)
                        {
                            // Each whitelist domain is forwarded to both whitelist server
                            // addresses.
                            unboundController.ForwardAdd(false, whitelist.uri!, [latestConfiguration.DnsFilter.whitelistServer!.primaryIP!, latestConfiguration.DnsFilter.whitelistServer.secondaryIP!]);
                            unboundController.FlushZone(whitelist.uri!);
                        }
                    }

                    if (activeConfiguration == null || 
                        activeConfiguration.DnsForwarding.overrides != latestConfiguration.DnsForwarding.overrides
                        )
                    {
                        if (activeConfiguration != null && activeConfiguration.DnsForwarding != null && activeConfiguration.DnsForwarding.overrides != null)
                        {
                            
                            foreach (var dnsOverride in activeConfiguration.DnsForwarding.overrides)
                            {
                                if (dnsOverride.aRecord != null)
                                {
                                    unboundController.LocalDataRemove(dnsOverride.aRecord.name);
                                    unboundController.Flush(dnsOverride.aRecord.name);
                                } else {
                                    // Removal needs only the name, so only the first token of
                                    // dnsRecord is used here.
                                    unboundController.LocalDataRemove(dnsOverride.dnsRecord!.Split(" ")[0]);
                                    unboundController.Flush(dnsOverride.dnsRecord.Split(" ")[0]);
                                }
                            }
                        }
                        if (latestConfiguration.DnsForwarding.overrides != null)
                        {
                            
                            foreach (var dnsOverride in latestConfiguration.DnsForwarding.overrides)
                            {
                                if (dnsOverride.aRecord != null)
                                {
                                    unboundController.LocalData(dnsOverride.aRecord.name, "600 IN A " + dnsOverride.aRecord.address);
                                    unboundController.Flush(dnsOverride.aRecord.name);
                                } else {
                                    unboundController.LocalData(dnsOverride.dnsRecord!.Split(" ")[0], string.Join(" ", dnsOverride.dnsRecord.Split(" ").Skip(1)));
                                    unboundController.Flush(dnsOverride.dnsRecord.Split(" ")[0]);
                                }
                            }
                        }
                    }

                    // Redirects forward a domain to its primary address, plus the secondary when
                    // that is non-empty; each zone is flushed after removal or addition.
                    if (activeConfiguration == null ||
                        activeConfiguration.DnsForwarding.redirects != latestConfiguration.DnsForwarding.redirects
                        )
                    {
                        if (activeConfiguration != null && activeConfiguration.DnsForwarding.redirects != null)
                        {
                            
                            foreach (var redirect in activeConfiguration.DnsForwarding.redirects)
                            {
                                unboundController.ForwardRemove(false, redirect.domain);
                                unboundController.FlushZone(redirect.domain);
                            }
                        }
                        if (latestConfiguration.DnsForwarding.redirects != null)
                        {
                            
                            foreach (var redirect in latestConfiguration.DnsForwarding.redirects)
                            {
                                if (redirect.secondary != null && redirect.secondary.Length > 0)
                                {
                                    unboundController.ForwardAdd(false, redirect.domain!, [redirect.primary!, redirect.secondary!]);
                                }
                                else
                                {
                                    unboundController.ForwardAdd(false, redirect.domain!, [redirect.primary!]);
                                }

                                unboundController.FlushZone(redirect.domain);
                            }
                        }
                    }
                    if (latestConfiguration.DnsForwarding.id != null)
                    {
                        _logger.LogInformation("Applied DnsForwarding configuration {ConfigId} last updated {LastUpdate}", latestConfiguration.DnsForwarding.id, latestConfiguration.DnsForwarding.updatedUtc);
                    } 
                }
                // This line is reached only after every step above has succeeded, and only then
                // does the fetched configuration count as applied. retry = -1 ends the loop and
                // skips the fallback branch below.
                activeConfiguration = latestConfiguration;
                retry = -1;
            }
            catch(UnboundException exception) {
                // The rollback reapplies the last good configuration. activeConfiguration is
                // cleared first, so the nested call restarts and rebuilds every list. If that
                // attempt also throws UnboundException, it finds activeConfiguration null and
                // starts the fallback, so this recursion goes only one level deep.
                if (activeConfiguration != null)
                {
                    _logger.LogError("Unable to apply configuration, reverting to previous configuration: {ErrorMessage}", exception.Message);
                    latestConfiguration = activeConfiguration;
                    activeConfiguration = null;
                    UpdateRunningConfig();
                }
                else
                {
                    _logger.LogError("Unable to apply configuration, aborting because no good configuration is known: {ErrorMessage}", exception.Message);
                    _logger.LogError("Trying to start fallback server");
                    // The fallback instance is started through Run, which leaves tierApplied
                    // false; the next successful apply therefore restarts again with the normal
                    // configuration.
                    Run(true);
                }
                retry = -1;
            }
            catch (Exception exception) {
                // Other failures, such as control-port errors, rerun the whole apply from the top;
                // activeConfiguration is unchanged at this point.
                retry -= 1;
                _logger.LogError("Unable to update configuration, attempt " + (maxRetries - retry) + "/" + maxRetries);
                _logger.LogDebug(exception.Message);
                _logger.LogDebug(exception.StackTrace);
            }
        }
        // All three attempts failed with non-Unbound exceptions: the instance is stopped, the
        // fallback server is started, and no backup is written.
        if (retry == 0)
        {
            _logger.LogError("Unable to update configuration, giving up");
            Stop();
            _logger.LogError("Trying to start fallback server");
            Run(true);
            return;
        }
        if (activeConfiguration != null)
        {
            try {
                // The relative path resolves against the current directory, and the content is
                // whatever UnboundConfig.ToString returns; a failed write is only logged.
                File.WriteAllText("Server/activeConfiguration.json", activeConfiguration.ToString());
            } catch (Exception exception) {
                _logger.LogError(exception.ToString());
                _logger.LogInformation("Unable to back up configuration to file");
            }
        }
        try {
            // The current forwards and the A and AAAA local-data lines (records whose
            // tab-separated type field is A or AAAA) are logged for inspection. A control-port
            // failure here is only logged and does not undo the apply.
            _logger.LogInformation(String.Join("\n", unboundController.ListForwards()));
            _logger.LogInformation(String.Join("\n", Array.FindAll(unboundController.ListLocalData(), s => s.Contains("\tA\t") || s.Contains("\tAAAA\t"))));
        } catch (Exception exception) {
            _logger.LogError("Lost connection to remote");
            _logger.LogError(exception.ToString());

        }

        return;
    }

    /// <summary>
    /// Shape serialized into ship.json on each full restart; the property names become the JSON
    /// keys unchanged.
    /// </summary>
    public class ClientInfo
    {
        public string? instid { get; set; }
        public string? key { get; set; }
    }
}
