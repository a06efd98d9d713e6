namespace LorriNo.Move.Client.Services.MoveServer.Dto
{
    /// <summary>
    /// A package's metadata as the move server knows it. Size is the length of the packed file.
    /// </summary>
    public class PackageDto
    {
        public Guid Guid { get; set; }
        public Guid LorriNoId { get; set; }
        public DateTime Timestamp { get; set; }
        public ulong Size { get; set; }
        public IEnumerable<DuaFileDto> Files { get; set; }
    }
}
