namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    /// <summary>
    /// Error is false when the file error is reported as resolved.
    /// </summary>
    public class ErrorFileDto
    {
        public Guid ConfigComputedId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public DateTime ModTime { get; set; }
        public bool Error { get; set; }
        public FileErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
    }
}
