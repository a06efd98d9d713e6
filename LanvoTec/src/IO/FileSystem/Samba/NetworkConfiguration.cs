namespace LanvoTec.IO.FileSystem.Samba
{
    // A Windows share: \\ServerAddress\ShareName, with the credentials to log in when SpecifyCredentials is set.
    public class NetworkConfiguration
    {
        public string ServerAddress { get; set; }
        public string ShareName { get; set; }
        public bool SpecifyCredentials { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }
}
