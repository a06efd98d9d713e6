namespace LanvoTec.Client.API.Model
{
    public class RuntimeInfo
    {
        public string OsType { get; set; } = null!;
        public string OsDescription { get; set; } = null!;
        public string MachineName { get; set; } = null!;
        public string FrameworkDescription { get; set; } = null!;
    }
}
