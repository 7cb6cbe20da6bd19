using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace HappyTyping.Tests
{
    /// <summary>
    /// Starts the stand-in licence server (stubs/LicenseServer, built beside the tests) on a free
    /// 127.0.0.1 port, and stops it afterwards.
    /// </summary>
    public class LicenseServerFixture : IDisposable
    {
        private readonly Process _server;

        public string BaseUrl { get; }

        public LicenseServerFixture()
        {
            int port = FreePort();
            BaseUrl = $"http://127.0.0.1:{port}/api/license";

            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "LicenseServer.dll"), "--urls", $"http://127.0.0.1:{port}" },
                RedirectStandardOutput = true
            };
            _server = Process.Start(start)!;
            // Output is drained asynchronously so the server does not stall on a full output pipe.
            _server.BeginOutputReadLine();

            // Polls every 100 ms for up to 30 seconds. A process that has already exited ends the
            // wait early.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!Listening(port))
            {
                if (_server.HasExited || DateTime.UtcNow > deadline)
                    throw new InvalidOperationException("The stand-in licence server did not start.");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kill(true) also ends processes started by the dotnet host. WaitForExit ensures they
            // are gone before disposal returns.
            _server.Kill(true);
            _server.WaitForExit();
        }

        // A port that was free a moment ago; nothing listens on it once this returns.
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            try
            {
                using var client = new TcpClient();
                // Success means the server accepts connections. A refused connection throws
                // SocketException.
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
