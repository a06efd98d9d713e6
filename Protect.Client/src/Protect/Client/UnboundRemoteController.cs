using Microsoft.Extensions.Logging;
using Protect.Client.Exceptions;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Protect.Client
{
    /// <summary>
    /// For controlling a real or test Unbound ('unboundd') application via the 'unbound-control' protocol.
    /// </summary>
    /// <remarks>
    /// At present this implementation doesn't allow secure access using SSL, and it waits
    /// for a response without regard for timeboxing.
    /// See https://www.unbound.net/documentation/unbound-control.html for explanation of 
    /// equivalent command-line commands.
    /// </remarks>
    public class UnboundRemoteController
    {
        /// <summary>
        /// SendTCP logs on every path, including errors, so a logger must be assigned before any
        /// command is sent.
        /// </summary>
        public ILogger<UnboundRunner> logger;
        /// <summary>
        /// The regexes are compiled once per controller instance and reused for every reply parsed
        /// by that instance.
        /// </summary>
        readonly Regex LocalZonesResult = new Regex("added (\\d+) zones", RegexOptions.Compiled);
        readonly Regex LocalDatasResult = new Regex("added (\\d+) datas", RegexOptions.Compiled);
        readonly Regex FlushZoneResult = new Regex("ok removed (\\d+) rrsets, (\\d+) messages and (\\d+) key entries", RegexOptions.Compiled);

        /// <summary>
        /// IP address of the Unbound controller.
        /// </summary>
        public string server { get; set; }

        /// <summary>
        /// Port number of the Unbound controller.
        /// </summary>
        public int port { get; set; }

        /// <summary>
        /// Terminate unbound.
        /// </summary>
        public void Stop()
        {
            SendTCPErrorCheck("stop");
        }

        /// <summary>
        /// Reload unbound; this flushes the cache and reads the config file.
        /// </summary>
        public void Reload()
        {
            SendTCPErrorCheck("reload");
        }

        /// <summary>
        /// Close and open logfile.
        /// </summary>
        public void LogReopen()
        {
            SendTCPErrorCheck("log_reopen");
        }

        /// <summary>
        /// Change logverbosity.
        /// </summary>
        /// <remarks>
        /// The number is the amount of verbosity.
        /// </remarks>
        public void Verbosity(int verbosity)
        {
            // The number is converted with ToString and sent unchanged, with no range check on
            // this side.
            SendTCPErrorCheck("verbosity " + verbosity.ToString());
        }

        /// <summary>
        /// Display brief status information.
        /// </summary>
        public string Status()
        {
            return SendTCP("status");
        }

        /// <summary>
        /// Print statistics.
        /// </summary>
        /// <param name="reset">Whether the statistics should be reset after printing.</param>
        public string Stats(bool reset = true)
        {
            // The default is to reset, so a plain Stats() call clears the counters on the
            // resolver.
            if (reset)
            {
                return SendTCP("stats");
            }

            // This variant reads the statistics without clearing them.
            return SendTCP("stats_noreset");
        }

        public string StatsNoReset()
        {
            return Stats(false);
        }

        /// <summary>
        /// Add new local zone.
        /// </summary>
        /// <remarks>
        /// Zone type can be no page or nodefault inform inform_deny refuse redirect etc.
        /// </remarks>
        /// <param name="name">Name of the local zone, e.g. 'empty.server'</param>
        /// <param name="type">Type of the local zone, e.g. 'always_nxdomain'</param>
        public void LocalZone(string name, string type)
        {
            // Arguments are joined with single spaces, so a name or type containing spaces splits
            // into extra protocol tokens. This applies to all the single-line commands in this
            // class.
            SendTCPErrorCheck("local_zone " + name + " " + type);
        }

        /// <summary>
        /// Remove local zone and all its local data.
        /// </summary>
        /// <param name="name">Name of the local record, e.g. 'empty.server'</param>
        public void LocalZoneRemove(string name)
        {
            SendTCPErrorCheck("local_zone_remove " + name);
        }

        /// <summary>
        /// Add new local data, a single resource record as a string: “<domain> [<ttl>] [<class>] <type> <rdata...>”.
        /// </summary>
        /// <param name="rr">Resource record, e.g. 'bogus.server. 1 A'</param>
        /// <param name="data">Data for the resource record, e.g. '127.0.0.2'</param>
        public void LocalData(string rr, string data)
        {
            SendTCPErrorCheck("local_data " + rr + " " + data);
        }

        /// <summary>
        /// Remove local data associated with the name.
        /// </summary>
        /// <param name="name">Name, e.g. 'bogus.server'</param>
        public void LocalDataRemove(string name)
        {
            SendTCPErrorCheck("local_data_remove " + name);
        }

        /// <summary>
        /// Add local zones.
        /// </summary>
        /// <param name="zones">Name and type for each of the zones, e.g. ("empty.server", "always_nxdomain")</param>
        /// <remarks>
        /// The lines do not have to end with a newline.
        /// respond with 'ok' or an error message.
        /// </remarks>
        /// <returns>The number of zones added.</returns>
        public int LocalZones(params (string name, string type)[] zones)
        {
            string message = string.Empty;
            foreach (var zone in zones)
            {
                message += zone.name + " " + zone.type + "\n";
            }

            // Each zone is sent as "name type" on its own line, and the \x0004 character marks the
            // end of the batch. With no zones, only the command line and the end marker are sent.
            string response = SendTCP("local_zones\n" + message + "\x0004");

            // Only a reply starting with "added " counts as success. The count is read from the
            // first regex group, so "added 3 zones" returns 3.
            if (response.StartsWith("added "))
            {
                Match match = LocalZonesResult.Match(response);
                GroupCollection groups = match.Groups;
                return int.Parse(groups[1].Value);
            }

            // Any other reply, including an error message from the resolver, is raised with the
            // full reply text.
            throw new UnboundException("Didn't receive OK message, got: \n" + response);
        }

        /// <summary>
        /// Remove local zones, these are removed from the running configuration.
        /// </summary>
        /// <param name="names">Names of the zones, e.g. "empty.server", one per line.</param>
        /// <remarks>
        /// Start with no left and no right space, so aligned with the record lines.
        /// It is not necessary for the data to end with a newline, but it can.
        /// The operation is all or nothing if there is a lex error that is reported.
        /// Follow with end of file, or ctrl-D to end the transaction.
        /// The server will respond with many lines 'ok' or an error message.
        /// </remarks>
        public string LocalZonesRemove(params string[] names)
        {
            // Names are sent one per line, and a newline is placed before the \x0004 end marker so
            // that the last name is a complete line. The raw reply is returned without checking
            // it, because it may hold one line per name.
            return SendTCP("local_zones_remove\n" + string.Join("\n", names) + "\n\x0004");
        }

        /// <summary>
        /// Add local data RRs.
        /// </summary>
        /// <param name="datas">RRs, each of a domain name, a space then the resource record data, minus the owner, type and value, e.g. ("bogus.server", "A 127.0.0.2").</param>
        /// <remarks>
        /// The lines do not have to end with a newline.
        /// respond with 'ok' or an error message.
        /// </remarks>
        /// <returns>The number of data items added.</returns>
        public int LocalDatas(params (string name, string type)[] datas)
        {
            string message = string.Empty;
            foreach (var data in datas)
            {
                message += data.name + " " + data.type + "\n";
            }

            // Uses the same framing as LocalZones: one "name type" line per record followed by the
            // \x0004 end marker.
            string response = SendTCP("local_datas\n" + message + "\x0004");

            // Success is recognised by the "added " prefix, and the count is taken from "added N
            // datas".
            if (response.StartsWith("added "))
            {
                Match match = LocalDatasResult.Match(response);
                GroupCollection groups = match.Groups;
                return int.Parse(groups[1].Value);
            }

            throw new UnboundException("Didn't receive OK message, got: \n" + response);
        }

        /// <summary>
        /// Remove local data RRs.
        /// </summary>
        /// <param name="names">Names to remove, one per line</param>
        /// <remarks>
        /// Start with no left and no right space, so aligned with the record lines.
        /// It is not necessary for the data to end with a newline, but it can.
        /// The operation is all or nothing if there is a lex error that is reported.
        /// Follow with end of file, or ctrl-D to end the transaction.
        /// The server will respond with many lines 'ok' or an error message.
        /// </remarks>
        public string LocalDatasRemove(params string[] names)
        {
            // Uses the same framing as LocalZonesRemove: one name per line, then a newline and the
            // \x0004 end marker. The raw reply is returned unchecked.
            return SendTCP("local_datas_remove\n" + string.Join("\n", names) + "\n\x0004");
        }

        /// <summary>
        /// Print the cache to stdout.
        /// </summary>
        public string DumpCache()
        {
            return SendTCP("dump_cache");
        }

        /// <summary>
        /// Load cache from stdin. The connection is closed after the cache has been loaded.
        /// </summary>
        public string LoadCache(string data)
        {
            // Trailing newlines are removed from the data because SendTCP appends exactly one
            // newline after the message.
            return SendTCP("load_cache\n" + data.TrimEnd('\n'));
        }

        /// <summary>
        /// Print debug info, same as what can be saved in the cache, but adds time since cached and ttl left.
        /// If the lookup resulted in a SERVFAIL earlier, the contents of the bogus cache could show the RRs
        /// that failed (in comments after the RR), this text is only displayed for the superuser.
        /// </summary>
        /// <remarks>
        /// For negative responses, like NXDOMAIN, look in the status of the reply messages in the cache,
        /// and in the list of negative cached rrsets and messages.
        /// </remarks>
        /// <param name="name">The domain name to look..</param>
        public string Lookup(string name)
        {
            return SendTCP("lookup " + name);
        }

        /// <summary>
        /// Remove name rrset, message and key entries from rrset and key caches. If a zonecut name is given,
        /// the delegation point info is removed. Usually you want to use flush_zone.
        /// </summary>
        public void Flush(string name)
        {
            SendTCPErrorCheck("flush " + name);
        }

        /// <summary>
        /// Remove name type rrset and message entries from rrset and message caches. Removes an rrset, 
        ///UB may decide to keep (parts of) delegations instead, especially when the name=com or name=.
        /// </summary>
        public void FlushType(string name, string type)
        {
            SendTCPErrorCheck("flush_type " + name + " " + type);
        }

        /// <summary>
        /// Remove all DNS records at or below the name from the RRset and message caches.
        /// This can be quite expensive because the whole cache is walked to remove these items.
        /// </summary>
        public (int rrsets, int messages, int keys) FlushZone(string name)
        {
            string response = SendTCP("flush_zone " + name);

            // Success is recognised by the "ok " prefix. The three counts come from "ok removed R
            // rrsets, M messages and K key entries"; for example, "ok removed 4 rrsets, 2 messages
            // and 0 key entries" yields (4, 2, 0).
            if (response.StartsWith("ok "))
            {
                Match match = FlushZoneResult.Match(response);
                GroupCollection groups = match.Groups;
                return (int.Parse(groups[1].Value), int.Parse(groups[2].Value), int.Parse(groups[3].Value));
            }

            throw new UnboundException("Didn't receive OK message, got: \n" + response);
        }

        /// <summary>
        /// Remove all bogus data from the RRset and message caches.
        /// </summary>
        public void FlushBogus()
        {
            SendTCPErrorCheck("flush_bogus");
        }

        /// <summary>
        /// Remove all negative data from the RRset and message caches.
        /// </summary>
        public void FlushNegative()
        {
            SendTCPErrorCheck("flush_negative");
        }

        /// <summary>
        /// Remove statistics counters, resets the time that counting started too.
        /// </summary>
        public void FlushStats()
        {
            SendTCPErrorCheck("flush_stats");
        }

        /// <summary>
        /// Remove the contents of the requestlist.
        /// </summary>
        public void FlushRequestlist()
        {
            SendTCPErrorCheck("flush_requestlist");
        }

        /// <summary>
        /// Print the requestlist. Shows IP address, qclass, qname, qtype, flags an timeout.
        /// </summary>
        public string DumpRequestlist()
        {
            return SendTCP("dump_requestlist");
        }

        /// <summary>
        /// Remove the host with the given address from the infra cache. If you give an (ipv6) address of a host, 
        /// the host is removed from the infra cache.
        /// </summary>
        public void FlushInfra(string ip)
        {
            SendTCPErrorCheck("flush_infra " + ip);
        }

        /// <summary>
        /// Dump the entire contents of the infra cache. The rtt and ttl of a destination is printed.
        /// </summary>
        public string DumpInfra()
        {
            return SendTCP("dump_infra");
        }

        /// <summary>
        /// Set the option to the given value without generating an error if the option is unknown.
        /// For a list of options, see unbound.conf.
        /// </summary>
        public void SetOption(string option, string val)
        {
            // The option name and its value are separated by ": ", as in "verbosity: 2".
            SendTCPErrorCheck("set_option " + option + ": " + val);
        }

        /// <summary>
        /// Get the value of the option. For a list of options, see unbound.conf.
        /// </summary>
        public string GetOption(string option)
        {
            return SendTCP("get_option " + option);
        }

        /// <summary>
        /// List configured stub zones and their content.
        /// </summary>
        public string[] ListStubs()
        {
            // The reply is split on '\n' and empty entries are dropped, so the trailing newline
            // does not produce an empty last element. The list methods below all follow the same
            // pattern.
            return Array.FindAll(SendTCP("list_stubs").Split('\n'), s => s != "");
        }

        /// <summary>
        /// List configured forward zones and their content.
        /// </summary>
        public string[] ListForwards()
        {
            return Array.FindAll(SendTCP("list_forwards").Split('\n'), s => s != "");
        }

        /// <summary>
        /// List the trust anchors and negative trust anchors.
        /// </summary>
        public string[] ListInsecure()
        {
            return Array.FindAll(SendTCP("list_insecure").Split('\n'), s => s != "");
        }

        /// <summary>
        /// List local zones and their content.
        /// </summary>
        public string[] ListLocalZones()
        {
            return Array.FindAll(SendTCP("list_local_zones").Split('\n'), s => s != "");
        }

        /// <summary>
        /// List local data RRs
        /// </summary>
        public string[] ListLocalData()
        {
            return Array.FindAll(SendTCP("list_local_data").Split('\n'), s => s != "");
        }

        /// <summary>
        /// Add a zone to the list of domains where the trust anchor is absent. 
        /// </summary>
        /// <remarks>
        /// over-riding a domain name that has been configured as domain-insecure in the config file is not possible.
        /// Over-riding an unreachable anchor works, but an error message is printed to the log.
        /// If the domain-insecure is removed with the remove command, the fallback domain-insecure in the config file 
        /// for that domain becomes active again. This is a way to temporarily disable DNSSEC validation for the zone.
        /// </remarks>
        public void InsecureAdd(string zone)
        {
            SendTCPErrorCheck("insecure_add " + zone);
        }

        /// <summary>
        /// Remove a zone from the list of domains where validation is disabled. See insecure_add.
        /// </summary>
        public void InsecureRemove(string zone)
        {
            SendTCPErrorCheck("insecure_remove " + zone);
        }

        /// <summary>
        /// Create a new forward zone with the listed addresses. The server will send queries (recursion desired) 
        /// to these addresses.
        /// </summary>
        public void ForwardAdd(bool insecure, string zone, params string[] addrs)
        {
            // Null and empty addresses are filtered out before joining. The "+i " flag is placed
            // before the zone name only when insecure is true.
            SendTCPErrorCheck("forward_add " + (insecure ? "+i " : string.Empty) + zone + " " + string.Join(" ", Array.FindAll(addrs, a => a != null && a != "")));
        }

        /// <summary>
        /// Remove the named forward zone.
        /// </summary>
        public void ForwardRemove(bool insecure, string zone)
        {
            SendTCPErrorCheck("forward_remove " + (insecure ? "+i " : string.Empty) + zone);
        }

        /// <summary>
        /// Create a new stub zone with the listed addresses. The server will send queries (recursion desired) to these addresses.
        /// </summary>
        public void StubAdd(bool insecure, bool prime, string zone, string addr)
        {
            string flags = (insecure ? "i" : "") + (prime ? "p" : "");
            // The flags are combined into a single token. With both insecure and prime set this
            // sends "stub_add +ip zone addr"; with neither set, no flag token is sent.
            SendTCPErrorCheck("stub_add " + ((flags.Length) == 0 ? "" : ("+" + flags + " ")) + zone + " " + addr);
        }

        /// <summary>
        /// Remove the named stub zone.
        /// </summary>
        public void StubRemove(bool insecure, string zone)
        {
            SendTCPErrorCheck("stub_remove " + (insecure ? "+i " : string.Empty) + zone);
        }

        /// <summary>
        /// Turn off forwarding, the root hints are used, unless stub-prime is configured that uses the builtin list.
        /// </summary>
        public void ForwardOff()
        {
            SendTCPErrorCheck("forward off");
        }

        /// <summary>
        /// Show the current list of servers. Gives an error if forwarding is not enabled, because the root hints are 
        /// used in that case to resolve from the root servers, or the stub_prime elements are used to resolve from the
        /// root servers.
        /// </summary>
        public string Forward()
        {
            return SendTCP("forward");
        }

        /// <summary>
        /// Set the list of servers. Sets forward-no-cache to yes and forward-zone name to "." which means the root zone, that
        /// matches all queries. It also sets "forward-tls-upstream: no". Gives an error if forwarding is not enabled.
        /// </summary>
        public void Forward(params string[] addr)
        {
            // With no addresses, this call becomes the query form of the command. The server list
            // that the query returns is discarded.
            if (addr.Length == 0)
            {
                Forward();
                return;
            }

            // Addresses are sent space-separated after "forward".
            SendTCPErrorCheck("forward " + string.Join(" ", addr));
        }

        /// <summary>
        /// List all queries that have exceeded the ratelimit.
        /// </summary>
        public string RatelimitList(bool all = false)
        {
            return SendTCP("ratelimit_list" + (all ? " +a" : ""));
        }

        /// <summary>
        /// List all infrastructure hosts that have exceeded the ip-ratelimit.
        /// </summary>
        public string IPRatelimitList(bool all = false)
        {
            return SendTCP("ip_ratelimit_list" + (all ? " +a" : ""));
        }

        /// <summary>
        /// List all auth zones and their status.
        /// </summary>
        public string ListAuthZones()
        {
            return SendTCP("list_auth_zones");
        }

        /// <summary>
        /// Read the zone file again from disk. Perform this for example after your text editor rewrote the zonefile. 
        /// This removes the currently held zone with that name, and also the cached contents located in the cache,
        /// and then re-applies the configuration settings and reads the file from disk.
        /// </summary>
        public void AuthZoneReload(string zone)
        {
            SendTCPErrorCheck("auth_zone_reload " + zone);
        }

        /// <summary>
        /// Fetch the zone contents from the primary servers. Completely replaces the previously held 
        /// zone contents at the next IXFR/AXFR evaluation. This calls update for the specified zone.
        /// </summary>
        public void AuthZoneTransfer(string zone)
        {
            SendTCPErrorCheck("auth_zone_transfer " + zone);
        }

        /// <summary>
        /// List local zones and their content.
        /// </summary>
        public string ViewListLocalZones(string view)
        {
            return SendTCP("view_list_local_zones " + view);
        }

        /// <summary>
        /// Add new local zone.
        /// </summary>
        /// <remarks>
        /// Zone type can be no page or nodefault inform inform_deny refuse redirect etc.
        /// </remarks>
        public string ViewLocalZone(string view, string name, string type)
        {
            // The raw reply is returned rather than checked against "ok\n".
            return SendTCP("view_local_zone " + view + " " + name + " " + type);
        }

        /// <summary>
        /// Remove local zone and all its local data.
        /// </summary>
        public void ViewLocalZoneRemove(string view, string name)
        {
            SendTCPErrorCheck("view_local_zone_remove " + view + " " + name);
        }

        /// <summary>
        /// List local data RRs.
        /// </summary>
        public string ViewListLocalData(string view)
        {
            return SendTCP("view_list_local_data " + view);
        }

        /// <summary>
        /// Add new local data, a single resource record as a string: “<domain> [<ttl>] [<class>] <type> <rdata...>”.
        /// </summary>
        public string ViewLocalData(string view, string rr, params string[] data)
        {
            // The data parts are joined with spaces after the record text. The reply is returned
            // without checking it.
            return SendTCP("view_local_data " + view + " " + rr + " " + string.Join(" ",data));
        }

        /// <summary>
        /// Remove local data RRs.
        /// </summary>
        public void ViewLocalDataRemove(string view, string name)
        {
            SendTCPErrorCheck("view_local_data_remove " + view + " " + name);
        }

        /// <summary>
        /// Add a list of local data RRs to the view, one record per item, ended by the \x0004 end
        /// marker as in LocalDatas.
        /// </summary>
        public string ViewLocalDatas(string view, params string[] datas)
        {
            return SendTCP("view_local_datas " + view + "\n" + string.Concat(datas.Select(data => data + "\n")) + "\x0004");
        }

        #region internals

        private void SendTCPErrorCheck(string message)
        {
            string result = SendTCP(message);

            // The comparison is exact. Replies such as "ok" without a newline, "ok\n" followed by
            // more lines, or any error text all throw. Commands whose success reply is something
            // other than the bare "ok\n" must go through SendTCP instead.
            if ("ok\n" != result)
            {
                // The exception message includes the command that was sent, so the failing request
                // can be identified from the exception alone.
                throw new UnboundException("Didn't receive OK message for request \"" + message + "\", got: \n" + result);
            }
        }

        private string SendTCP(string message)
        {
            try
            {
                TcpClient client = new TcpClient(server, port);

                NetworkStream stream = client.GetStream();

                // Prefix unbound header. See  contrib/unbound_cron.sh, in the original C source code
                // Header is:  'UBCT' Control Packet Version Number (2 bytes)  padding (2 bytes)
                byte[] data = Encoding.ASCII.GetBytes("UBCT1  " + message + "\n");
                // The trailing newline added to the command terminates the command line for the
                // resolver. Multi-line commands carry their own inner newlines and end marker
                // inside the message.
                stream.Write(data, 0, data.Length);

                // Receive the TcpServer.response.
                // Buffer to store the response bytes.
                data = new Byte[256];

                // String to store the response ASCII representation.
                String responseData = String.Empty;

                // Set before the first Receive so that every read in the loop uses the same
                // one-second limit.
                client.Client.ReceiveTimeout = 1000;

                // The reply length is not known in advance, so the loop reads until the resolver
                // closes its side. The accumulated text is only the complete reply once the peer
                // has closed.
                while (true)
                {
                    Byte[] bytesReceived = new Byte[1024];

                    // This read blocks for at most the one-second ReceiveTimeout. On timeout
                    // Receive throws a SocketException, which reaches the outer catch, is logged
                    // with <ERROR> and rethrown. A reply that pauses for more than a second
                    // therefore fails the whole call.
                    int bytes = client.Client.Receive(bytesReceived, 0, 1024, SocketFlags.None);

                    // A zero-byte read means the peer closed the connection gracefully. This is
                    // the only normal exit from the loop.
                    if (bytes == 0)
                    {
                        break;
                    }
                    else if (bytes < 0)
                    {
                        throw new Exception("Error when receiving data: " + bytes);
                    }

                    // Chunks are decoded as ASCII and appended. Any byte above 0x7F becomes '?',
                    // so non-ASCII data in a reply is not preserved.
                    responseData = responseData + Encoding.ASCII.GetString(bytesReceived, 0, bytes);
                }

                stream.Close();
                client.Close();

                // Logging is kept in its own try block so that a failure while formatting the log
                // text never loses a reply that was already received.
                try
                {
                    // Print at most 500 characters to the log
                    int maxToPrint = Math.Min(500, responseData.Length);
                    // The logged text is cut at the last newline at or before 500 characters, and
                    // newlines are shown as ⏎ to keep one log line. For a 1200-character reply
                    // whose last newline within the first 500 is at index 480, 480 characters are
                    // logged followed by "...".
                    logger.LogInformation("Sending message to Unbound: {Message}, response: {Response}", message,
                        responseData.Substring(0, Math.Min(maxToPrint, responseData.LastIndexOf("\n", maxToPrint)))
                            .Replace('\n','⏎') + (responseData.Length > 500 ? "..." : ""));
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex.Message);
                }

                return responseData;
            }
            catch
            {
                // Any failure while connecting, sending or receiving is logged together with the
                // command. The bare throw then rethrows the original exception with its stack
                // trace, so callers see the socket error rather than an UnboundException.
                logger.LogInformation("Sending message to Unbound: {Message}, response: <ERROR>", message);
                throw;
            }
        }

        #endregion
    }
}
