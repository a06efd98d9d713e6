namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    /// <summary>
    /// The id the move server gave an infected file, by the path it was registered with.
    /// </summary>
    public class DtoMoveInfectedFileInfoResponse
    {
        public Guid InfectedFileId { get; set; }
        public string FilePath { get; set; }
    }
}
