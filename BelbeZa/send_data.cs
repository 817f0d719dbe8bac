/*
 * Sends a firmware image to a panel, either over TCP port 23 to an IP address or to a host name
 * built from a serial number, or over a USB device when no address is given. Run drives the
 * session: SetupCommPath opens the link, TCP checks a greeting, and panel_data_transfer asks for
 * pass-through, switches the panel to boot mode and streams the image in chunks, each answered by
 * "DT OK". All I/O goes through WriteToStream and ReadFromStream, which choose TCP or USB from the
 * isUSB flag that SetupCommPath sets, so SetupCommPath must run first. Progress and errors go to
 * the parent form's background worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Net;
using USBLibrary;

namespace BelbeZa
{
class send_data
{
    TcpClient client = new TcpClient();
    /// <summary>
    /// Set only on the TCP path of SetupCommPath, and used only while isUSB is false.
    /// </summary>
    NetworkStream dataStream = null;
    const byte UPDATE_NETWORK_BLOCK_CMD = 0x00;
    const string CCP_NETWORK_BLOCK_ACK = "NB OK";
    const string CCP_NETWORK_BLOCK_NACK = "NB NOK";
    const byte DATA_PASS_THROUGH_TO_PANEL_CMD = 0x01;
    const string CCP_DATA_TRANSFER_ACK = "DT OK";
    const string CCP_DATA_TRANSFER_NACK = "DT NOK";
    const string CCP_DATA_TRANSFER_WAIT = "DT WAIT";
    const string MORE_DATA_TO_FOLLOW_CMD = "DTM";
    UpdateFirmware parent = null;

    const int BOOT_APP_CMD_LENGTH = 10;
    const string BOOT_APP_APPLICATION_FW_UPDATE_CMD = "App Update";
    const string MAIN_APP_GO_TO_BOOT_CMD = "Go To Boot";
    const string BOOT_APP_BOOT_READY_CMD = "Boot Ready";
    const string CCP_POLL_PANEL_FOR_RESPONSE = "RFP";
    const int FLAGS_LENGTH = 3;
    USBDevices dev = null;
    private NativeOverlapped overlappedWrite;
    private NativeOverlapped overlapRead;
    /// <summary>
    /// Becomes true only when SetupCommPath gets an empty address. Every later read, write and
    /// chunk size follows this flag.
    /// </summary>
    bool isUSB = false;

   public send_data(UpdateFirmware parent)
   {
       this.parent = parent;
   }

    /// <summary>
    /// Convert.ToInt32 throws on non-numeric or out-of-range text. During Run that exception lands
    /// in Run's catch and ends the session.
    /// </summary>
    public string ResolveHostName(string serialNumber)
    {
        
        // The serial number is parsed as decimal and its last four hex digits are kept. For
        // example, 70000 becomes 0x11170 and then "FACP-1170". Values below 4096 are padded with
        // zeros, so 291 becomes "FACP-0123".
        string hexMAC = Convert.ToInt32(serialNumber).ToString("X4");
        
        return "FACP-" + hexMAC.Substring(hexMAC.Length - 4);
    }

    public static string ByteArrayToString(byte[] ba)
    {
        // Writes each byte as two lowercase hex digits and a space, so {0x0A, 0xFF} gives "0a ff
        // ". Here it is used only for the console trace of reads and writes.
        StringBuilder hex = new StringBuilder(ba.Length * 2);
        foreach (byte b in ba)
            hex.AppendFormat("{0:x2} ", b);
        return hex.ToString();
    }

    /// <summary>
    /// A null or empty address selects USB. Otherwise, a dotted string that parses as an IP is
    /// connected directly, and any other text is treated as a serial number and mapped to a host
    /// name.
    /// </summary>
    public void SetupCommPath(string IpAddress)
    {
         
        IPAddress ipaddress = null;
         //Create TCPclient object at IP and port number
        if (!string.IsNullOrEmpty(IpAddress))
        {
            // On failure TryParse leaves ipaddress null, which sends the connect to the host-name
            // branch. A serial number is all digits, which TryParse would also take as an address.
            if (IpAddress.Contains("."))
            {
                IPAddress.TryParse(IpAddress, out ipaddress);
            }
            if (ipaddress != null)
            {
                client.Connect(ipaddress, 23);  //IP and Port
            }
            else if (IpAddress != null)
            {
                client.Connect(ResolveHostName(IpAddress), 23);  //IP and Port
            }

            dataStream = client.GetStream();   //Attach a Networkstream to the TCPClient
            // If no data arrives within 10 seconds, Read throws an IOException, which reaches the
            // catch in Run or in panel_data_transfer.
            dataStream.ReadTimeout = 10000;  //at 10 secs the packets should arrive or drop
        }
        else
        {
            dev = new USBDevices("_045b", "_2013#", LogErrorFromLibrary);

            dev.ReadCompletedEvent += dev_ReadCompletedEvent;
            dev.getDevices(true);
            isUSB = true;
           
            if (dev.Connect("") == false)
            {
                BackgroundWorkerUpdateUIControls(100, "Failed to connect to Panel");
                return;
            }
            overlappedWrite.EventHandle = dev.CreateEvent(new IntPtr(), true, false, "WriteOverlap");
            overlapRead.EventHandle = dev.CreateEvent(new IntPtr(), true, true, "ReadOverlap");
        }
     }
    void dev_ReadCompletedEvent(object sender, USBDevices.EventInfo e)
    {
    }
    /// <summary>
    /// Gives the chunk size used by panel_data_transfer. Over TCP it is a fixed 256 bytes, and this
    /// includes the 3-byte "DTM" marker when that marker is sent.
    /// </summary>
    uint GetSendLength()
    {
        if (isUSB)
        {
            //-2 for report id and length
            return dev.GetOutputReportByteLength() - 2;
        }
        else
        {
            return 256;
        }
    }
    /// <summary>
    /// Over TCP it returns a new 128-byte buffer, and worked is true when at least one byte
    /// arrived; a closed connection reads zero and gives false. Over USB the buffer comes from
    /// dev.Read, and worked becomes true only after the read finishes.
    /// </summary>
    private byte[] ReadFromStream(ref bool worked)
    {
        byte[] data = new byte[128];
        
        worked = false;
        if (isUSB)
        {
           
                if (dev.Read(out data, dev.GetOutputReportByteLength(), ref overlapRead))
                {
                    // Polls the completion flag, waiting on the read event for up to 250 ms on
                    // each pass.
                    while (!dev.ReadComplete)
                    {
                        dev.WaitForSingleObjectEx(overlapRead.EventHandle, 250, true);
                    }
                    worked = true;
                }
            
            
        }
        else worked = dataStream.Read(data, 0, data.Length) > 0;
        Console.WriteLine("Read: " + ByteArrayToString(data));
        return data;
    }
    /// <summary>
    /// Over TCP the bytes go out unchanged. Over USB, report id 0 and the payload length are put in
    /// front, and the result is padded with zeros to the output report length. For example, a
    /// 5-byte payload with a 64-byte report becomes 0, 5, the five bytes, then 57 zeros.
    /// </summary>
    private void WriteToStream(byte[] data)
    {
        if (isUSB == false)
            dataStream.Write(data, 0, data.Length);
        else
        {
            List<byte> listData = new List<byte>();
            listData.AddRange(data);
            listData.Insert(0, 0x00); //Report id
            listData.Insert(1, (byte)data.Length);
            data = listData.ToArray();
            Array.Resize<byte>(ref data, (int)dev.GetOutputReportByteLength());

            if (dev.Write(data, dev.GetOutputReportByteLength(), ref overlappedWrite))
            {
                while (!dev.WriteComplete)
                {
                    dev.WaitForSingleObjectEx(overlappedWrite.EventHandle, 250, true);
                }
            }
            else
            {
                // A failed write is only logged. The read that follows decides whether the step
                // fails.
                Console.WriteLine(dev.GetLastError());
            }
         }
        Console.WriteLine("Write: " + ByteArrayToString(data));
    }

    private void Disconnect()
    {
        // The TCP client or the USB device is closed, and repeat calls do nothing once it is closed.
        if (client != null)
        {
            if (client.Connected)
                client.Close();
        }
        if (dev != null && dev.Connected)
            dev.Disconnect();
    }


    /// <summary>
    /// Runs one update session. Only file names ending in ".lzsh" are transferred; any other name
    /// ends the session right after the handshake. Each path ends in Disconnect, and every failure,
    /// including exceptions, is reported at 100 percent.
    /// </summary>
    public void Run(string IpAddress, ref Byte[] fileStreamBytes, String fileName)
    {
        //write this to the network stream
        Byte[] readBytes = new Byte[128];
        bool worked = false;
        try
        {
            BackgroundWorkerUpdateUIControls(5, "Connecting to CCP...");
            SetupCommPath(IpAddress);
            BackgroundWorkerUpdateUIControls(10, "Connection to CCP established");
            if (isUSB == false)
            {
                // Over TCP the CCP must send something containing "CCP CONNECTED" before anything
                // is written. USB skips this handshake.
                readBytes = ReadFromStream(ref worked); //Check for available data
                if (!worked)
                {
                    Disconnect();
                    BackgroundWorkerUpdateUIControls(100, "CCP Not responding");
                    return;
                }
            }
           
            if (isUSB || checkByteForString("CCP CONNECTED", ref readBytes, true) == true) //CCP Connected
            {
                BackgroundWorkerUpdateUIControls(15, "Handshake Successful");

                //write this to the network stream
                if (fileName.EndsWith(".lzsh"))
                {
                  
                    var command = ".lzsh";
                    // The image is prefixed with the 10 ASCII bytes of "App Update", so a
                    // 1000-byte file becomes a 1010-byte buffer.
                    byte[] newbyteArray = new byte[fileStreamBytes.Length + BOOT_APP_CMD_LENGTH];
                    byte[] boot_app_fw_update_cmd = System.Text.Encoding.ASCII.GetBytes(BOOT_APP_APPLICATION_FW_UPDATE_CMD);

                    for (int i = 0; i < BOOT_APP_CMD_LENGTH; i++)
                    {
                        newbyteArray[i] = boot_app_fw_update_cmd[i];
                    }

                    for (int i = 0; i < fileStreamBytes.Length; i++)
                    {
                        newbyteArray[i + BOOT_APP_CMD_LENGTH] = fileStreamBytes[i];
                    }

                    if (!panel_data_transfer(command, readBytes, newbyteArray))
                    {
                        Disconnect();
                        BackgroundWorkerUpdateUIControls(100, "CCP Not responding");
                        return;
                    }
                }
                Disconnect();
            }
            else
            {
                BackgroundWorkerUpdateUIControls(100, "Handshake Failed");
            }
            Disconnect();
        }
        catch (System.Exception ex)
        {
            Disconnect();
            MessageBox.Show(ex.Message);
            BackgroundWorkerUpdateUIControls(100, "ERROR: Windows Exception");
        }
    }

    /// <summary>
    /// Decodes the whole buffer as ASCII and searches it for the substring, so trailing zero bytes
    /// do not block a match. Because "DT NOK" does not contain "DT OK", a negative reply fails the
    /// check. When clearArray is set, the caller's buffer is zeroed after decoding.
    /// </summary>
    private bool checkByteForString(string checkString, ref Byte[] readBytes, bool clearArray)
    {
        string returnString = System.Text.Encoding.ASCII.GetString(readBytes);

        if (clearArray)
        {
            Array.Clear(readBytes, 0, readBytes.Length);
        }

        return returnString.Contains(checkString);
    }

    /// <summary>
    /// Over TCP it first sends the pass-through byte 0x01 and needs "DT OK" back. It then sends the
    /// go-to-boot command, needs "Boot Ready", and streams the image one chunk at a time, each
    /// needing "DT OK" before the next is sent. It returns false on any missing or unexpected
    /// reply, and no status is reported when "Boot Ready" is missing.
    /// </summary>
    private bool panel_data_transfer(string dataType, Byte[] readBytes, Byte[] newfileStreamBytes)
    {
        int progressPercentage = 15;
        bool worked = false;
        byte[] cmdBuffer = { DATA_PASS_THROUGH_TO_PANEL_CMD };

        try
        {
            
            if (isUSB == false)
            {
                WriteToStream(cmdBuffer);  //write a request to the panel to accept the CCP data transfer
                readBytes = ReadFromStream(ref worked);
                if (!worked)
                {
                    BackgroundWorkerUpdateUIControls(100, "CCP Not responding");
                    return false;
                }
            }
         
            if (isUSB || checkByteForString(CCP_DATA_TRANSFER_ACK, ref readBytes, true) == true)
            {
                BackgroundWorkerUpdateUIControls(20, "CCP Panel Data Transfer");  //recieved a positive ACK back

                byte[] app_Boot_Command = null;
                if (isUSB == false)
                {
                    byte[] main_to_boot_cmd = System.Text.Encoding.ASCII.GetBytes(MAIN_APP_GO_TO_BOOT_CMD);
                    byte[] poll_panel_for_response = System.Text.Encoding.ASCII.GetBytes(CCP_POLL_PANEL_FOR_RESPONSE);

                    // The TCP boot frame is 14 bytes: "RFP" in bytes 0 to 2, "Go To Boot" in bytes
                    // 3 to 12, and a zero in byte 13.
                    app_Boot_Command = new byte[(FLAGS_LENGTH + BOOT_APP_CMD_LENGTH) + 1];
                    poll_panel_for_response.CopyTo(app_Boot_Command, 0);
                    main_to_boot_cmd.CopyTo(app_Boot_Command, FLAGS_LENGTH);
                }
                else
                {
                    // Over USB it is "Go To Boot", a zero and a byte of value 1, 12 bytes in all,
                    // which WriteToStream then frames with the report id and length.
                    app_Boot_Command = System.Text.Encoding.ASCII.GetBytes(MAIN_APP_GO_TO_BOOT_CMD + "\0" + (char)1);
                }
                WriteToStream(app_Boot_Command);   //send the command to the main application to switch into boot mode

                readBytes = ReadFromStream(ref worked);
                if (!worked)
                {
                    BackgroundWorkerUpdateUIControls(100, "CCP Not responding");
                    return false;
                }

                if (checkByteForString(BOOT_APP_BOOT_READY_CMD, ref readBytes, true) == true)  //recieved a positive ACK back
                {
                    int i = 0;
                    byte[] writeBytes = new byte[GetSendLength()];
                    uint totalBytesLength = (uint)newfileStreamBytes.Length;
                    int writeByteCount = (int)(totalBytesLength / writeBytes.Length);
                    // Splits the remaining 85 percent over the number of whole send-length chunks.
                    // For example, 1010 bytes with 256-byte chunks gives 3, and 85 / 3 gives a
                    // step of 28.
                    int progressStep = ((100 - progressPercentage) / writeByteCount);  //percentage of each write is the progress bar width

                    while (totalBytesLength > 0)
                    {
                        // A chunk is sent full when the remaining bytes, plus the marker length
                        // over TCP, exceed the send length.
                        if (totalBytesLength + (isUSB ? 0 : MORE_DATA_TO_FOLLOW_CMD.Length) > GetSendLength())
                        {
                            // Over TCP each full chunk starts with "DTM" and carries the send
                            // length minus 3 image bytes, which is 253 with 256-byte chunks. Over
                            // USB the whole chunk is image bytes.
                            if (isUSB == false)
                            {
                                byte[] moreToFollowCmd = System.Text.Encoding.ASCII.GetBytes(MORE_DATA_TO_FOLLOW_CMD);  //"DTM", more to follow

                                for (int x = 0; x < moreToFollowCmd.Length; x++)
                                {
                                    writeBytes[x] = moreToFollowCmd[x];
                                }

                                for (int x = MORE_DATA_TO_FOLLOW_CMD.Length; x < (int)GetSendLength(); x++)
                                {
                                    writeBytes[x] = newfileStreamBytes[i];
                                    i += 1;
                                    totalBytesLength -= 1;
                                }
                            }
                            else
                            {
                                for (int x = 0; x < (int)GetSendLength(); x++)
                                {
                                    writeBytes[x] =  newfileStreamBytes[i];
                                    i += 1;
                                    totalBytesLength -= 1;
                                }
                            }
                        }
                        else
                        {
                            // The final chunk has no "DTM" prefix and holds exactly the bytes that
                            // remain. For example, 40 remaining bytes over TCP go out as 40 image
                            // bytes, because 40 + 3 does not exceed 256.
                            Array.Resize<byte>(ref writeBytes, (int)totalBytesLength);
                            for (int x = 0; x < totalBytesLength; x++)
                            {
                                writeBytes[x] = newfileStreamBytes[i];
                                i += 1;
                            }
                            totalBytesLength = 0;
                        }

                        // writeBytes is reused for every full chunk. The last chunk is cut to the
                        // bytes that remain.
                        WriteToStream(writeBytes);
                        readBytes = ReadFromStream(ref worked);
                        if (!worked)
                        {
                            BackgroundWorkerUpdateUIControls(100, "CCP Not responding");
                            return false;
                        }

                        // Any reply without "DT OK", such as "DT NOK" or "DT WAIT", aborts the
                        // transfer.
                        if (checkByteForString(CCP_DATA_TRANSFER_ACK, ref readBytes, true) == true)
                        {
                         
                            progressPercentage = progressPercentage + progressStep;
                            BackgroundWorkerUpdateUIControls(progressPercentage, "Data chunk complete");
                        }
                     
                        else
                        {
                           
                            BackgroundWorkerUpdateUIControls(100, "ERROR: Data transfer aborted.");
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(ex.Message);
            BackgroundWorkerUpdateUIControls(100, "ERROR: Windows Exception");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Given to USBDevices as its error callback, so library errors show as a status message at 100
    /// percent.
    /// </summary>
    public void LogErrorFromLibrary(string message)
    {
        BackgroundWorkerUpdateUIControls(100, message);
    }

    private void BackgroundWorkerUpdateUIControls(int progressPercentage, string message)
    {
        // Every status in this class passes through here to the parent form's backgroundWorker1 as
        // a percentage and message pair.
        parent.backgroundWorker1.ReportProgress(progressPercentage, message);  //update the progress bar
    }
}
}
