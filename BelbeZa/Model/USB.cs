/*
 * Carries the upgrade over USB through USBDevices from USBLibrary. Packets carry up to 15 data
 * bytes and go out as 17-byte reports: a zero report id, a length byte and the zero-padded data.
 * ConnectToPanel opens the device and creates the write and read event handles that SendData and
 * ReceiveData wait on. RestartInBootMode sends "Go To Boot" with a terminating zero and expects
 * "Boot Ready". No reply is read after firmware packets, and the data split is plain 15-byte
 * chunks with no more-data marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using USBLibrary;
using System.Threading;

namespace BelbeZa.Model
{
    public class USB:Communication
    {
        /// <summary>
        /// These are fields because ConnectToPanel sets their event handles once, and each later
        /// Write or Read is given the same structures by ref.
        /// </summary>
        NativeOverlapped overlappedWrite;
        NativeOverlapped overlapRead;
        USBDevices usbDevice;

        public USB():base(15,2,PacketTypes.USB)
        {

        }
        public override bool ConnectToPanel(string HostName,out string err)
        {
            err = string.Empty;
            bool isConnected = false;
            try
            {
                string PID = "_2013#";
                string VID = "_045b";
                usbDevice = new USBDevices(VID, PID,HostName,LogErrorFromLibrary);
                usbDevice.ReadCompletedEvent += new EventHandler<USBDevices.EventInfo>(dev_ReadCompletedEvent);
                // When Connected is false, no event handles are created and err is set without an
                // exception.
                if (usbDevice.Connected)
                {
                    overlappedWrite.EventHandle = usbDevice.CreateEvent(IntPtr.Zero, true, false, "WriteOverlap");
                    overlapRead.EventHandle = usbDevice.CreateEvent(IntPtr.Zero, true, true, "ReadOverlap");

                    Logger.LogMessageToFile("isConnected = true", false  );
                    isConnected = true;
                }
                else
                {
                    err = "Unable to make connection to the panel";
                }
            }
            catch (Exception)
            {
                err = "Unable to make connection to the panel. Try again";
                isConnected = false;
            }
            return isConnected;
        }

        public override bool RestartInBootMode(out string err)
        {
            bool IsSuccess = false;
            err = string.Empty;
            try
            {
                // Unlike TCP, no "DT OK" handshake comes first; only the 11-byte "Go To Boot"
                // command with its zero is sent, framed by SendData.
                List<byte> CMD = GetCMDRestartPanelInBootMode();
                Logger.LogMessageToFile("Request to Restart Panel In BootMode ", false  );
                SendData(CMD);
                List<byte> Response = ReceiveData();
                if (Response.Count > 0)
                {
                    string tmp = System.Text.Encoding.ASCII.GetString(Response.ToArray());
                    if (tmp.Contains(BOOT_APP_BOOT_READY_CMD))
                    {
                        Logger.LogMessageToFile("Rebooted in Boot Mode", false  );
                        IsSuccess = true;
                    }
                    else
                    {
                        err = "Unable to restart the panel in boot mode";
                    }
                }
                else
                {
                    err = "Not able to transfer data to panel";
                }
            }
            catch (Exception)
            {
                IsSuccess = false;
            }
            return IsSuccess;

        }
        List<byte> GetCMDRestartPanelInBootMode()
        {
            List<byte> CMD = new List<byte>();

            byte[] part = System.Text.Encoding.ASCII.GetBytes(MAIN_APP_GO_TO_BOOT_CMD + ((char)0));//send panel to boot mode
            CMD.AddRange(part);

            return CMD;
        }

        public static List<byte> GetFW_UPDATE_CMD()
        {
            List<byte> CMD = new List<byte>();

            // Builds "App Update" followed by a zero byte, 11 bytes in all.
            byte[] part = System.Text.Encoding.ASCII.GetBytes(BOOT_APP_APPLICATION_FW_UPDATE_CMD + ((char)0));//send application fw update

            CMD.AddRange(part);

            return CMD;
        }
        public override List<byte[]> ParseFirmwareUpgradePackets(out string erMsg)
        {
            List<byte[]> buffer = new List<byte[]>();
            erMsg = string.Empty;
            try
            {
                List<byte> packet = new List<byte>();
                int bufferSize = Data.Count;

                int tmp = 0;
                for (int i = 0; i < bufferSize; )
                {
                    packet = new List<byte>();
                    checked
                    {
                        // Example with 50 bytes of Data: chunks of 15, 15, 15 and 5. SendData
                        // records each chunk's length in its header byte.
                        tmp = MAX_SEND_DATA_LENGTH;// normal packet
                        if ((i + tmp) > bufferSize)
                        {
                            tmp = bufferSize - i;
                        }
                    }
                    for (int j = 0; j < tmp; j++)
                    {
                        packet.Add(Data[i]);
                        i++;
                    }
                    buffer.Add(packet.ToArray());
                }
                if (buffer.Count <= 0)
                {
                    erMsg = "No data found";
                }
            }
            catch (Exception)
            {
                erMsg = "Invalid data file selected";
               
            }
            return buffer;
        }

        public override int SendData(List<byte> data)
        {
            DateTime dtStart = DateTime.Now;
            int bytesWritten = -1;

            int frameLength = data.Count;
            // The list is changed in place: report id 0 and the frame length go in front, then
            // zeros pad it to PACKET_LENGTH (17). The 11-byte boot command becomes 0x00, 0x0B, its
            // 11 bytes and 4 zeros. The byte cast keeps only the low 8 bits, enough for 15-byte
            // packets.
            data.Insert(0, 0x00);//reportId =0x00
            data.Insert(1, (byte)frameLength);// actual data length


            while (data.Count < PACKET_LENGTH)
            {
                data.Add(0x00);
            }
            Logger.LogMessageToFile(Communication.ByteArrayToString(data.ToArray()), false   );

            // The write length comes from GetOutputReportByteLength, not from data.Count. The loop
            // waits on the write event in 250 ms steps until WriteComplete, and throws once 60 s
            // have passed since the call began; a refused Write throws at once.
            if (usbDevice.Write(data.ToArray(), usbDevice.GetOutputReportByteLength(), ref overlappedWrite))
            {
                while (!usbDevice.WriteComplete)
                {
                    usbDevice.WaitForSingleObjectEx(overlappedWrite.EventHandle, 250, true);
                    if (dtStart.AddMilliseconds(COMMUNICATION_TIMEOUT) < DateTime.Now)
                    {
                        throw new Exception("Unable to write data");
                    }
                }
                // Returns the padded length, 17 for every packet of 15 bytes or fewer.
                bytesWritten = data.Count;
            }
            else
            {
                throw new Exception("Unable to write data");
            }
            return bytesWritten;
        }

        public override List<byte> ReceiveData()
        {
            DateTime dtStart = DateTime.Now;
            byte[] data = new byte[MAX_RECEIVE_DATA_LENGTH];
            // Read replaces the preallocated array through its out parameter, so the returned
            // length is whatever the library gives back. The wait loop follows SendData's with the
            // same 60 s limit, and a refused Read throws.
            if (usbDevice.Read(out data, usbDevice.GetOutputReportByteLength(), ref overlapRead))
            {
                while (!usbDevice.ReadComplete)
                {
                    usbDevice.WaitForSingleObjectEx(overlapRead.EventHandle, 250, true);
                    if (dtStart.AddMilliseconds(COMMUNICATION_TIMEOUT) < DateTime.Now)
                    {
                        throw new Exception("Unable to write data");
                    }
                }
            }
            else
            {
                throw new Exception("Unable to read data");
            }
            Logger.LogMessageToFile("Received ", data, false);

            return data.ToList();
        }
        void dev_ReadCompletedEvent(object sender, USBDevices.EventInfo e)
        {
        }
        void LogErrorFromLibrary(string error)
        {
        }

        public override bool DisconnectPanel()
        {
            try
            {
                // Only a device that exists and reports Connected is disconnected; exceptions are
                // logged as errors and return false.
                if (usbDevice != null && usbDevice.Connected)
                {
                    usbDevice.Disconnect();
                }
                return true;
            }
            catch (Exception exc)
            {
               Logger.LogMessageToFile(exc.Message + exc.StackTrace, true , "FWUP.txt");
                return false;
            }
        }


    }
}
