/*
 * Collects in-memory activity counters and builds a status report covering the last ten minutes.
 * Each added line is queued (only the ten newest are kept) and its timestamp goes into an
 * unbounded bag. Received lines also stamp the sender host's last-seen time.
 * GetServiceStatusReport prunes the timestamp bags and host map by replacing them with copies that
 * keep only entries younger than ReportingCutoff, then counts what remains. The line queues are
 * filtered for the report but not pruned.
 */
using LanvoTec.Services.DigitalPlaformClient;
using Fetch.Client.Model;
using System.Collections.Concurrent;
using System.Linq;

namespace Fetch.Client.ServiceStatusReporting
{
    public class ServiceStatus
    {
        private readonly ILanvoTecClientService _platformClientService;

        public bool HasConfiguration { get; set; }

        /// <summary>
        /// Cap on retained log lines per queue. The eleventh add dequeues the oldest line, leaving
        /// ten.
        /// </summary>
        private int MaxLogLinesCount => 10;

        private ConcurrentQueue<MessageWithData> ReceivedLogs { get; } = new();
        /// <summary>
        /// One timestamp per line, with no cap. It shrinks only when a report is built.
        /// </summary>
        private ConcurrentBag<DateTime> ReceivedLogsDateTimes { get; set; } = [];
        private ConcurrentQueue<MessageWithData> SentLogs { get; } = new();
        private ConcurrentBag<DateTime> SentLogsDateTimes { get; set; } = [];
        private ConcurrentDictionary<string, DateTime> HostNames { get; set; } = [];
        private TimeSpan ReportingCutoff { get; } = TimeSpan.FromMinutes(10);


        public ServiceStatus(ILanvoTecClientService platformClientService)
        {
            _platformClientService = platformClientService;
        }

        public void AddSentLogLine(string logLine)
        {
            var message = new MessageWithData(logLine);

            SentLogs.Enqueue(message);
            SentLogsDateTimes.Add(message.Added);

            // Trimming happens after the enqueue, so the queue briefly holds eleven entries.
            if (SentLogs.Count > MaxLogLinesCount)
            {
                SentLogs.TryDequeue(out var _);
            }
        }

        public void AddReceivedLogLine(string logLine, string hostName)
        {
            var message = new MessageWithData(logLine);

            ReceivedLogs.Enqueue(message);
            ReceivedLogsDateTimes.Add(message.Added);
            // Overwrites by key, so each host keeps only its latest arrival time.
            HostNames[hostName] = DateTime.UtcNow;

            if (ReceivedLogs.Count > MaxLogLinesCount)
            {
                ReceivedLogs.TryDequeue(out var _);
            }
        }

        public async Task<ServiceStatusReport> GetServiceStatusReport()
        {
            var numberOfLogsLinesReceivedCutoff = GetNumberOfLogLinesReceivedCutoff();

            return new ServiceStatusReport() 
            {
                HasConfiguration = (await _platformClientService.GetConfigs<FetchConfig>("GarratoSyslogCollector")) != null,
                Receiving = numberOfLogsLinesReceivedCutoff > 0,
                LogLinesReceieved = GetReceivedLogLines(),
                LogLinesSent = GetSentLogLines(),
                NumberOfLogLinesReceieved = numberOfLogsLinesReceivedCutoff,
                NumberOfLogLinesSent = GetNumberOfLogLinesSentCutoff(),
                Hostnames = GetHostNamesCutoff()
            };
        }

        private IEnumerable<string> GetReceivedLogLines()
        {
            return RemoveFromCutoff(ReceivedLogs)
                .Select(x => x.Data)
                .ToList();
        }

        private IEnumerable<string> GetSentLogLines()
        {
            return RemoveFromCutoff(SentLogs)
                .Select(x => x.Data)
                .ToList();
        }

        private IEnumerable<string> GetHostNamesCutoff()
        {
            // Replaces the map with a filtered copy. A host last seen eleven minutes ago is
            // dropped and won't be listed again until it sends more data.
            HostNames = new ConcurrentDictionary<string, DateTime>(RemoveFromCutoff(HostNames));

            return HostNames.Select(x => x.Key); 
        }

        private long GetNumberOfLogLinesReceivedCutoff()
        {
            // Replacing the bag discards timestamps older than ten minutes, so the count below
            // covers only the cutoff window.
            ReceivedLogsDateTimes = new(RemoveFromCutoff(ReceivedLogsDateTimes));
            
            return ReceivedLogsDateTimes.Count;
        }

        private long GetNumberOfLogLinesSentCutoff()
        {
            SentLogsDateTimes = new(RemoveFromCutoff(SentLogsDateTimes).ToList());

            return SentLogsDateTimes.Count;
        }

        private IEnumerable<MessageWithData> RemoveFromCutoff(IEnumerable<MessageWithData> messageWithDatas)
        {
            // Newest lines come first in the report.
            return messageWithDatas
                    .Where(x => DateTime.UtcNow - x.Added < ReportingCutoff)
                    .OrderByDescending(x => x.Added);
        }

        private IEnumerable<DateTime> RemoveFromCutoff(IEnumerable<DateTime> dateTimes)
        {
            return dateTimes
                .Where(x => DateTime.UtcNow - x < ReportingCutoff);
        }

        private IDictionary<string, DateTime> RemoveFromCutoff(IDictionary<string, DateTime> messageWithDatas)
        {
            // Keys come from a dictionary and are already unique, so ToDictionary cannot hit
            // duplicate keys here.
            return messageWithDatas
                    .Where(x => DateTime.UtcNow - x.Value < ReportingCutoff)
                    .ToDictionary(x => x.Key, x => x.Value);
        }
    }

    public class MessageWithData
    {
        public MessageWithData(string data)
        {
            Data = data;
            Added = DateTime.UtcNow;
        }

        public DateTime Added { get; set; }
        public string Data { get; set; }
    }
}
