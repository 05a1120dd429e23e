using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace WeldaVel.Tests
{
    internal static class Temp
    {
        /// <summary>
        /// A new folder under the temp path whose name holds no digits, because delivery keys take
        /// the path's first number.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "weldavel", new string(Path.GetRandomFileName().Where(char.IsLetter).ToArray()));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A loopback port where nothing listens.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string Write(string folder, string relativePath, string text)
        {
            string path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
