using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BelbeZa.Tests
{
    /// <summary>
    /// Starts the TCP panel stand-in (stubs/bin/panel-tcp) on 127.0.0.1:23. The panel of both
    /// stand-ins, this one and the Windows one preloaded into this process, writes its image to
    /// ImagePath.
    /// </summary>
    public class PanelFixture : IDisposable
    {
        public readonly string ImagePath = Path.Combine(Path.GetTempPath(), "belbeza-panel-" + Guid.NewGuid() + ".bin");
        readonly Process server;

        public PanelFixture()
        {
            Environment.SetEnvironmentVariable("PANEL_IMAGE", ImagePath);
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            var start = new ProcessStartInfo(Path.Combine(folder, "stubs", "bin", "panel-tcp"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["PANEL_IMAGE"] = ImagePath;
            server = Process.Start(start);
            Assert.Contains("listening", server.StandardOutput.ReadLine());
        }

        public byte[] Image()
        {
            return File.ReadAllBytes(ImagePath);
        }

        public void Dispose()
        {
            server.Kill();
            File.Delete(ImagePath);
        }
    }

    /// <summary>
    /// A panel on 127.0.0.2:23 for one connection: it greets with "CCP CONNECTED", answers each
    /// frame with the next of its answers, and resets the connection at the frame after them.
    /// </summary>
    public class ScriptedPanel : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 23);

        public ScriptedPanel(params string[] answers)
        {
            listener.Start();
            Task.Run(() =>
            {
                Socket peer = listener.AcceptSocket();
                var frame = new byte[256];
                foreach (string answer in new[] { "CCP CONNECTED" }.Concat(answers))
                {
                    peer.Send(Encoding.ASCII.GetBytes(answer));
                    peer.Receive(frame);
                }
                peer.LingerState = new LingerOption(true, 0);
                peer.Close();
            });
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    [CollectionDefinition("Panel")]
    public class PanelCollection : ICollectionFixture<PanelFixture>
    {
    }
}
