/*
 * Runs send_data directly on a pool thread against the TCP panel process from PanelFixture, a
 * ScriptedPanel, and USB. Each test checks the last status text, and where data gets through, that
 * the panel's image equals the file. It also checks that send_data and Communication turn a serial
 * number into the same host name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BelbeZa.Model;
using Xunit;

namespace BelbeZa.Tests
{
    [Collection("Panel")]
    public class SendDataTests
    {
        readonly PanelFixture panel;

        public SendDataTests(PanelFixture panel)
        {
            this.panel = panel;
        }

        /// <summary>
        /// Runs send_data as the window's backgroundWorker1 does and returns the status texts. A
        /// run that ends in send_data's message box fails the test by timing out.
        /// </summary>
        static List<string> RunLzsh(string address, byte[] file)
        {
            var statuses = new List<string>();
            // Turned off so that creating the window installs no Windows Forms synchronization
            // context on the test thread.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using (var window = new UpdateFirmware())
            {
                window.backgroundWorker1.ProgressChanged += (sender, e) => statuses.Add((string)e.UserState);
                // Calls send_data as DoWork does, passing the file by ref as Run requires.
                Task run = Task.Run(() => new send_data(window).Run(address, ref file, "firmware.lzsh"));
                // Allows 60 seconds; the failure message lists the statuses seen so far.
                Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "send_data did not finish: " + string.Join(", ", statuses));
            }
            return statuses;
        }

        [Fact]
        public void LzshOverTCPSendsTheWholeImage()
        {
            byte[] file = Upgrade.File(3000, 7);

            List<string> statuses = RunLzsh("127.0.0.1", file);

            Assert.Equal("Data chunk complete", statuses.Last());
            Assert.Equal(file, panel.Image());
        }

        [Fact]
        public void LzshStopsWhenThePanelIsNotBootReady()
        {
            // The panel greets, then answers the first frame with DT OK and the second with DT
            // NOK, so the run must end with the not-responding status.
            using (new ScriptedPanel("DT OK", "DT NOK"))
            {
                List<string> statuses = RunLzsh("127.0.0.2", Upgrade.File(300, 10));

                Assert.Equal("CCP Not responding", statuses.Last());
            }
        }

        [Fact]
        public void LzshOverUSBChunksWithoutTheMarker()
        {
            // 10 + 93 bytes leave 13 for the last chunk.
            byte[] file = Upgrade.File(93, 8);

            // An empty address makes send_data use USB.
            List<string> statuses = RunLzsh("", file);

            Assert.Equal("Data chunk complete", statuses.Last());
            Assert.Equal(file, panel.Image());
        }

        [Fact]
        public void SerialNumberResolvesToTheLastFourHexDigits()
        {
            // 74565 is 0x12345, and its last four hex digits give FACP-2345; 4095 is 0xFFF, padded
            // to four digits as 0FFF.
            Assert.Equal("FACP-2345", new send_data(null).ResolveHostName("74565"));
            Assert.Equal("FACP-2345", Communication.ResolveHostName("74565"));
            Assert.Equal("FACP-0FFF", new send_data(null).ResolveHostName("4095"));
            Assert.Equal("FACP-0FFF", Communication.ResolveHostName("4095"));
        }
    }
}
