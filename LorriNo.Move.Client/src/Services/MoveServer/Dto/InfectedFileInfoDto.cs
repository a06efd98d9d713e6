namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    /// <summary>
    /// FilePath is the file's path relative to the package.
    /// </summary>
    public class InfectedFileInfoDto
    {
        public Guid FileId { get; set; }
        public string Hash { get; set; }
        public string Information { get; set; }
        public string FilePath { get; set; }
    }
}
