using LanvoTec.IO.FileSystem.Local;
using LanvoTec.IO.FileSystem.Samba;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace LanvoTec.IO.FileSystem.NetworkShare
{
    // Works on the share through its UNC path (Windows); paths are relative to the share root.
    // With SpecifyCredentials the share is connected with those credentials while the helper lives.
    public class NetworkShareHelper : FileSystemHelper
    {
        readonly string _root;
        readonly bool _connected;

        public NetworkShareHelper(NetworkConfiguration location)
        {
            _root = $@"\\{location.ServerAddress}\{location.ShareName}";

            if (location.SpecifyCredentials && OperatingSystem.IsWindows())
            {
                var resource = new NetResource { Type = 1, RemoteName = _root };
                var user = string.IsNullOrEmpty(location.Domain) ? location.Username : $@"{location.Domain}\{location.Username}";
                var result = WNetAddConnection2(resource, location.Password, user, 0);
                if (result != 0)
                    throw new System.ComponentModel.Win32Exception(result, $"Could not connect to {_root}");
                _connected = true;
            }
        }

        protected override string GetFullPath(string path)
        {
            return _root + '\\' + path.Replace('/', '\\').TrimStart('\\');
        }

        public override ValueTask DisposeAsync()
        {
            if (_connected)
                WNetCancelConnection2(_root, 0, true);

            return ValueTask.CompletedTask;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
