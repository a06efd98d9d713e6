namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    /// <summary>
    /// ModificationTime is in Unix seconds, UTC.
    /// </summary>
    public class DuaFileDto
    {
        public string Hash { get; set; }
        public string Filename { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public long ModificationTime { get; set; }
    }
}
