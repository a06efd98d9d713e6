/*
 * Outcome of a download-complete report, carrying a success flag that is false when the
 * parameterless constructor is used.
 */
namespace LorriNo.Sync.Client.Services.ReportService
{
    public class ReportDownloadCompleteResult : Result<ReportDownloadCompleteResult>
    {
        public ReportDownloadCompleteResult()
        {
            Succeeded = false;
        }

        public ReportDownloadCompleteResult(bool succeeded)
        {
            Succeeded = succeeded;
        }

        public bool Succeeded { get; }
    }
}
