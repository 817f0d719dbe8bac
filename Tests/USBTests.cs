/*
 * Tests USBDevices enumeration and connection, a full USB upgrade checked against the panel image,
 * and how USB splits data into packets and frames a report.
 */
using System.Collections.Generic;
using System.Linq;
using BelbeZa.Model;
using USBLibrary;
using Xunit;

namespace BelbeZa.Tests
{
    [Collection("Panel")]
    public class USBTests
    {
        const string PanelPath = @"\\?\hid#vid_045b&pid_2013#7&2b3c4d5e&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        const string OtherPath = @"\\?\hid#vid_1234&pid_0001#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        readonly PanelFixture panel;

        public USBTests(PanelFixture panel)
        {
            this.panel = panel;
        }

        [Fact]
        public void DeviceListHoldsEachInterfaceOnceAndOnlyThePanelByVendor()
        {
            // With true, only paths matching both filter strings are listed; with false, both
            // interfaces are listed once each.
            var devices = new USBDevices("_045b", "_2013#", error => { });

            Assert.Equal(new[] { PanelPath }, devices.getDevices(true));
            List<string> all = devices.getDevices(false);
            Assert.Equal(2, all.Distinct().Count());
            Assert.Equal(2, all.Count);
            devices.Disconnect();

            // A device that does not open leaves no handle behind, so the panel opens next.
            devices = new USBDevices("_045b", "_2013#", OtherPath, error => { });
            devices.Connect("");
            // 17 is the output report length of the opened device, which shows that Connect ended
            // up on the panel.
            Assert.Equal(17u, devices.GetOutputReportByteLength());
            devices.Disconnect();
        }

        [Fact]
        public void UpgradeWritesTheWholeFileToThePanel()
        {
            byte[] file = Upgrade.File(1000, 1);

            var upgrade = new Upgrade(new USB(), PanelPath, file);

            Assert.Equal("Success: Completed Successfully", upgrade.Result());
            Assert.Equal(file, panel.Image());
        }

        [Fact]
        public void PacketsAreFifteenByteChunksSentAsSeventeenByteReports()
        {
            var usb = new USB();
            usb.Data = Enumerable.Range(0, 40).Select(i => (byte)i).ToList();
            string error;

            List<byte[]> packets = usb.ParseFirmwareUpgradePackets(out error);

            // 40 bytes split into 15, 15 and 10, with no framing bytes added.
            Assert.Equal(new[] { 15, 15, 10 }, packets.Select(p => p.Length));
            Assert.Equal(usb.Data, packets.SelectMany(p => p));
            Assert.True(usb.ConnectToPanel("", out error));
            var report = new List<byte> { 0x41, 0x42, 0x43 };
            usb.SendData(report);
            usb.DisconnectPanel();
            // SendData rewrites the list in place: 0x00, then the count 3, then the data,
            // zero-padded to 17 bytes in all.
            Assert.Equal(new byte[] { 0x00, 0x03, 0x41, 0x42, 0x43 }.Concat(new byte[12]), report);
        }
    }
}
