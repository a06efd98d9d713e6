namespace LanvoTec.Services.ClientLoggingService.Dto
{
    public class ClientLogs
    {
        public string ServiceName { get; set; }
        public DateTime Start { get; set; }
        public TimeSpan Length { get; set; }
        public List<string> LogLines { get; set; } = new();
    }
}
