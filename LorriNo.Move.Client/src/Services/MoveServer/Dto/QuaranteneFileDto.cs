namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    /// <summary>
    /// An infected file the client has taken out of the package.
    /// </summary>
    public class QuaranteneFileDto
    {
        public Guid InfectedFileId { get; set; }
        public string FilePath { get; set; }
    }
}
