/*
 * Carries the upgrade over TCP, with packets of up to 256 bytes, no header and zero padding to
 * 256. ConnectToPanel opens port 23 at an IP address and waits for a greeting containing "CCP
 * CONNECTED". RestartInBootMode then sends a pass-through request, waits for "DT OK", sends "RFP"
 * plus "Go To Boot" and waits for "Boot Ready". The parser splits Data into packets that start
 * with "DTM", except the last, and Communication reads a "DT OK" reply after each packet. Every
 * step uses the one DataStream opened by ConnectToPanel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace BelbeZa.Model
{
    
    public class TCP : Communication
    {
        NetworkStream DataStream;
        public TCP():base(256,0, PacketTypes.TCP)
        {

        }

        public override bool ConnectToPanel(string HostName, out string err)
        {
            err = string.Empty;
            bool isConnected = false;
            try
            {
                // HostName must be an IP address literal. A name such as one built by
                // ResolveHostName makes Parse throw FormatException, and the catch reports the
                // connection as failed.
                IPAddress ipAddress = IPAddress.Parse(HostName);//panel hostname  = ip address

                TcpClient myTcpClient = new TcpClient();
                myTcpClient.Connect(ipAddress, 23);//default port
               
                 DataStream = myTcpClient.GetStream();


                // Both timeouts are 60 s; a Read or Write that exceeds them throws IOException,
                // which the calling method's catch handles.
                DataStream.ReadTimeout = COMMUNICATION_TIMEOUT;//in milliseconds
                DataStream.WriteTimeout = COMMUNICATION_TIMEOUT;//in milliseconds

                // An empty first reply returns false with err left empty.
                List<byte> Response = ReceiveData();
                if (Response.Count > 0)
                {
                    Logger.LogMessageToFile("Receved  DATA =", Response.ToArray(), false, "FWUP.txt");
                    string res = System.Text.Encoding.ASCII.GetString(Response.ToArray());

                    if (res.Contains("CCP CONNECTED"))//for connction succes
                    {
                        Logger.LogMessageToFile("isConnected = true", false, "FWUP.txt");
                        isConnected = true;
                    }
                    else
                    {
                        err = "Not able to connect to panel";
                    }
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
                Logger.LogMessageToFile("CCP CONNECTED ", false, "FWUP.txt");
                List<byte> CMD;
                // The 2-byte request 0x01, 0x00 is padded to 256 bytes by SendData; only a reply
                // containing "DT OK" leads on to the boot command.
                CMD = GetCMD_RequestToDataTransfer();

                Logger.LogMessageToFile("Request To Data Transfer", false , "FWUP.txt");
                SendData(CMD);//send only cmd - data packet will follow
                List<byte> Response = ReceiveData();
                if (Response.Count > 0)
                {
                    string tmp = System.Text.Encoding.ASCII.GetString(Response.ToArray());
                    if (tmp.Contains(CCP_DATA_TRANSFER_ACK))
                    {
                        Logger.LogMessageToFile("Accepetd RDT and Sending Rebbot in Bootloader CMD", false, "FWUP.txt");
                        CMD = GetCMDRestartPanelInBootMode();
                        SendData(CMD);
                        Response = ReceiveData();
                        if (Response.Count > 0)
                        {
                            tmp = System.Text.Encoding.ASCII.GetString(Response.ToArray());
                            // "Boot Ready" may appear anywhere in the reply. An exception in any
                            // step returns false with err empty, which Bw_DoWork replaces with its
                            // default failure text.
                            if (tmp.Contains(BOOT_APP_BOOT_READY_CMD))
                            {
                                Logger.LogMessageToFile("Rebboted in Boot Mode", false, "FWUP.txt");
                                IsSuccess = true;
                            }
                            else
                            {
                                err = "Unable to restart the panel in boot mode";
                            }
                        }
                        else
                        {
                            err = "Panel is not responding";
                        }

                    }
                    else
                    {
                        err = "Not able to transfer data to panel";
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

        /// <summary>
        /// DataStream is not cleared after Close, so a second call, as happens after
        /// CancelOperation, closes the same stream again. Errors are logged as errors and return
        /// false.
        /// </summary>
        public override bool DisconnectPanel()
        {
            try
            {
                if (DataStream != null)
                {

                    Logger.LogMessageToFile("Sending Close connection packet", false , "FWUP.txt");
                  
                    if (DataStream != null)
                    {
                        DataStream.Close();
                    }

                }
                return true;
            }
            catch (Exception exc)
            {
                Logger.LogMessageToFile(exc.Message + exc.StackTrace, true, "FWUP.txt");
                return false;
            }
        }

        /// <summary>
        /// One Read call, up to 129 bytes. The list returned holds the bytes read, none when the
        /// panel has closed the connection; replies are matched with Contains.
        /// </summary>
        public override List<byte> ReceiveData()
        {
            byte[] Response = new byte[MAX_RECEIVE_DATA_LENGTH];
            int read = DataStream.Read(Response, 0, Response.Length);
            // The whole 129-byte buffer is logged, so bytes past those read show as zeros.
            Logger.LogMessageToFile("RECV Data##= ", Response, false  );
            return Response.Take(read).ToList();
        }
        public override int SendData(List<byte> data)
        {
            // Pads the caller's list in place with zeros up to PACKET_LENGTH (256). A list already
            // that long is sent unchanged, and its final length is returned.
            while (data.Count < PACKET_LENGTH)
            {
                data.Add(0);
            }
            Logger.LogMessageToFile(Communication.ByteArrayToString(data.ToArray()), false   );
            Logger.LogMessageToFile("DataStream.ReadTimeout= " + DataStream.ReadTimeout + "  DataStream.WriteTimeout= " + DataStream.WriteTimeout, false , "FWUP.txt");
            DataStream.Write(data.ToArray(), 0, data.Count);
            return data.Count;
        }

        #region   Request to CCP_DATA_TRANSFER_REQUEST
        /// RDT -request to data transfer
        List<byte> GetCMD_RequestToDataTransfer()
        {
            return new List<byte>() { DATA_PASS_THROUGH_TO_PANEL_CMD, 0x00 };
        }
        #endregion
        #region others
        List<byte> GetCMDRestartPanelInBootMode()
        {
            List<byte> CMD = new List<byte>();

            // Builds "RFP", then "Go To Boot", then a zero byte: 14 bytes before SendData pads
            // them to 256.
            byte[] part = System.Text.Encoding.ASCII.GetBytes(CCP_POLL_PANEL_FOR_RESPONSE);//send panel to boot mode         
            CMD.AddRange(part);
            part = System.Text.Encoding.ASCII.GetBytes(MAIN_APP_GO_TO_BOOT_CMD);
            CMD.AddRange(part);
            CMD.Add(0x00);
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
                bool IsMoreDataToFollow = true;
                for (int i = 0; i < bufferSize; )
                {
                    packet = new List<byte>();

                    checked
                    {
                        // A full packet is "DTM" plus 253 data bytes (256 - 3). Once fewer than
                        // 256 bytes remain, those 1 to 255 bytes form the last packet without the
                        // marker. With 510 bytes the packets hold 253, 253 and then 4 data bytes.
                        // Exactly 256 remaining still takes the marked branch, leaving 3 for the
                        // last packet.
                        if ((i + MAX_SEND_DATA_LENGTH) <= bufferSize)
                        {
                            IsMoreDataToFollow = true;
                            tmp = MAX_SEND_DATA_LENGTH - MORE_DATA_CMD_LENGTH;
                        }
                        else
                        {
                            tmp = bufferSize - i;
                            IsMoreDataToFollow = false;
                        }
                    }
                    if (IsMoreDataToFollow)
                    {
                        packet.AddRange(System.Text.Encoding.ASCII.GetBytes(Communication.MORE_DATA_TO_FOLLOW_CMD));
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
                // Any exception, such as Data being null, returns whatever packets were built so
                // far with this message.
                erMsg = "Invalid data file selected";
            }
            return buffer;
        }
        #endregion
    }
}
