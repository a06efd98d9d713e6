namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    public class AcknowledgeDto
    {
        public Guid PackageId { get; set; }
        public bool Success { get; set; }
        public string ErrorText { get; set; }
    }
}
