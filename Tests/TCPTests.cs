using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using BelbeZa.Model;
using Xunit;

namespace BelbeZa.Tests
{
    [Collection("Panel")]
    public class TCPTests
    {
        readonly PanelFixture panel;

        public TCPTests(PanelFixture panel)
        {
            this.panel = panel;
        }

        [Fact]
        public void UpgradeSendsTheFileInZeroPaddedFrames()
        {
            // The last frame is padded, so the panel image can be longer than the file; the test
            // requires the file as a prefix and only zeros after it.
            byte[] file = Upgrade.File(5003, 2);

            var upgrade = new Upgrade(new TCP(), "127.0.0.1", file);

            Assert.Equal("Success: Completed Successfully", upgrade.Result());
            byte[] image = panel.Image();
            Assert.Equal(file, image.Take(file.Length));
            Assert.All(image.Skip(file.Length), b => Assert.Equal(0, b));
            // At least one progress report above 50 must arrive within five seconds.
            Assert.True(SpinWait.SpinUntil(() => upgrade.Progress.Any(p => p > 50), 5000));
        }

        [Fact]
        public void BadAddressEndsInAnErrorMessage()
        {
            // abc is not a usable address, so the upgrade reports an error through the completed
            // callback instead of throwing.
            var upgrade = new Upgrade(new TCP(), "abc", Upgrade.File(600, 3));

            Assert.Equal("Error: Unable to connect to panel", upgrade.Result());
        }

        [Fact]
        public void CancelStopsTheTransferAsUserAborted()
        {
            // A 100 ms pause per packet slows the transfer, so cancelling after 600 ms lands
            // mid-way and the image stays shorter than the 5000-byte file.
            UpdateFirmware.Delay = 100;
            try
            {
                var upgrade = new Upgrade(new TCP(), "127.0.0.1", Upgrade.File(5000, 4));
                Thread.Sleep(600);
                upgrade.Communication.CancelOperation();

                Assert.Equal("Error: User Aborted", upgrade.Result());
                Assert.True(panel.Image().Length < 5000);

                // Once the worker has ended, the next upgrade on the same instance runs, and its
                // result is the next one.
                UpdateFirmware.Delay = 0;
                Thread.Sleep(500);
                // Reuses the same TCP object with thread id 7; the result arrives through the
                // callbacks the Upgrade helper set, as the next item in Results.
                upgrade.Communication.UpgradeFirmware("127.0.0.1", 7, Upgrade.File(600, 4).ToList());
                Assert.Equal("Success: Completed Successfully", upgrade.Result());
            }
            finally
            {
                UpdateFirmware.Delay = 0;
            }
        }

        [Fact]
        public void ConnectionDroppedAtTheLastPacketIsAFailure()
        {
            // 10 + 300 bytes make two packets; the panel acknowledges the first, then drops.
            using (new ScriptedPanel("DT OK", "Boot Ready", "DT OK"))
            {
                var upgrade = new Upgrade(new TCP(), "127.0.0.2", Upgrade.File(300, 9));

                // The dropped connection must end in an error result, not a success or a hang.
                Assert.Equal("Error: Failed to complete the operation", upgrade.Result());
            }
        }

        [Fact]
        public void DelayPausesBeforeEachPacket()
        {
            UpdateFirmware.Delay = 100;
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                // 10 + 1000 bytes make four packets.
                var upgrade = new Upgrade(new TCP(), "127.0.0.1", Upgrade.File(1000, 5));

                Assert.Equal("Success: Completed Successfully", upgrade.Result());
                // Four packets at 100 ms each must take at least 400 ms.
                Assert.True(watch.ElapsedMilliseconds >= 400, watch.ElapsedMilliseconds + " ms");
            }
            finally
            {
                UpdateFirmware.Delay = 0;
            }
        }

        [Fact]
        public void PacketsAreDTMAnd253BytesThenTheRestPaddedTo256()
        {
            var tcp = new TCP();
            tcp.Data = Upgrade.File(600, 6).ToList();
            string error;

            List<byte[]> packets = tcp.ParseFirmwareUpgradePackets(out error);

            // For 600 bytes there are two frames of DTM plus 253 data bytes (256 each), then the
            // remaining 94 bytes unframed; joining the payloads gives back the data.
            Assert.Equal(new[] { 256, 256, 94 }, packets.Select(p => p.Length));
            Assert.All(packets.Take(2), p => Assert.Equal("DTM", Encoding.ASCII.GetString(p, 0, 3)));
            Assert.Equal(tcp.Data, packets.Take(2).SelectMany(p => p.Skip(3)).Concat(packets[2]));
            Assert.True(tcp.ConnectToPanel("127.0.0.1", out error));
            // SendData pads this two-byte list in place to 256 bytes before sending, and the panel
            // answers DT OK.
            var frame = new List<byte> { Communication.DATA_PASS_THROUGH_TO_PANEL_CMD, 0x00 };
            tcp.SendData(frame);
            Assert.Equal(256, frame.Count);
            Assert.Contains("DT OK", Encoding.ASCII.GetString(tcp.ReceiveData().ToArray()));
            tcp.DisconnectPanel();
        }
    }
}
