using MediatR;

namespace LanvoTec.Messages
{
    /// <summary>
    /// A request from the server for the log lines a service wrote from Start over Length.
    /// </summary>
    public class RetrieveLogs
    {
        public string ServiceName { get; set; }
        public DateTime Start { get; set; }
        public TimeSpan Length { get; set; }
    }

    public class LanvoTecRetrieveLogs : RetrieveLogs, INotification
    {
    }
}
