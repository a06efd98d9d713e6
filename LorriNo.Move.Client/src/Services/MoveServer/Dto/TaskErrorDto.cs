namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    /// <summary>
    /// Error is false when the error is reported as resolved.
    /// </summary>
    public class TaskErrorDto
    {
        public Guid ConfigComputedId { get; set; }
        public bool Error { get; set; }
        public TaskErrorCode ErrorCode { get; set; }
        public string ErrorText { get; set; }
    }
}
