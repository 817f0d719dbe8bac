/*
 * Runs a firmware upgrade over a transport chosen by subclass. UpgradeFirmware puts the "App
 * Update" command in front of the image, stores the target and the caller's id, and starts a
 * BackgroundWorker. Its Bw_DoWork asks the subclass to split Data into packets, connect, switch
 * the panel to boot mode and then send the packets one by one. The constructor's sizes set the
 * packet length. Progress goes out through FirmwareUpgradeProgress and the single final result
 * through FirmwareUpgradeCompleted, both tagged with the caller's thread id. CancelOperation and
 * the worker share IsCancelled and IsInProgress, and split the final report between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

namespace BelbeZa.Model
{
    public abstract class Communication
    {
        public enum MessageTypes
        {
            Progress,
            Error,
            Success
        }
        public enum PacketTypes
        {
            USB,
            TCP,
            None
        }
        public enum OperationTypes
        {
            FirmwareUpgrade,
            None
        }
        /// <summary>
        /// threadId is the value given to UpgradeFirmware, passed back so the caller can tell which
        /// upgrade is reporting.
        /// </summary>
        public delegate void TaskCompleted(int threadId, string message, MessageTypes msgType);
        public delegate void UpdateProgress(int threadId, int progress, string message);
        /// <summary>
        /// These are plain delegate fields, not events. Progress arrives through the worker's
        /// ProgressChanged, so on the thread that started it when that thread has a synchronization
        /// context such as a Windows Forms UI thread. Completed is called directly, from the worker
        /// thread in Bw_DoWork or from the caller's thread in CancelOperation.
        /// </summary>
        public TaskCompleted FirmwareUpgradeCompleted;
        public UpdateProgress FirmwareUpgradeProgress;
        BackgroundWorker bw = new BackgroundWorker();
        OperationTypes OperationType = OperationTypes.None;
        public const byte DATA_PASS_THROUGH_TO_PANEL_CMD = 0x01;
        public const string CCP_DATA_TRANSFER_ACK = "DT OK";
        public const string MORE_DATA_TO_FOLLOW_CMD = "DTM";
        public const string BOOT_APP_APPLICATION_FW_UPDATE_CMD = "App Update";
        public const string MAIN_APP_GO_TO_BOOT_CMD = "Go To Boot";
        public const string BOOT_APP_BOOT_READY_CMD = "Boot Ready";
        public const string CCP_POLL_PANEL_FOR_RESPONSE = "RFP";


        private const int FLAGS_LENGTH = 0x03;
        PacketTypes PacketType = PacketTypes.None;
        public readonly int MAX_SEND_DATA_LENGTH;
        public readonly int PACKET_LENGTH;
        /// <summary>
        /// 0x81 is 129 bytes, the buffer size TCP.ReceiveData reads into.
        /// </summary>
        public readonly int MAX_RECEIVE_DATA_LENGTH = 0x81;
        public readonly byte MORE_DATA_CMD_LENGTH = 0x03;
        /// <summary>
        /// In milliseconds; it is used for the TCP stream read and write timeouts and as the USB
        /// wait limit.
        /// </summary>
        public readonly int COMMUNICATION_TIMEOUT = 60000;
        string HostName = string.Empty;
        int ThreadID = -1;
        /// <summary>
        /// IsInProgress is true only while Bw_DoWork runs. IsCancelled is set by CancelOperation
        /// and cleared when the next upgrade starts.
        /// </summary>
        public bool IsInProgress;
        public bool IsCancelled;
        /// <summary>
        /// maxDataSize becomes MAX_SEND_DATA_LENGTH, and maxDataSize plus headerSize becomes
        /// PACKET_LENGTH, the size each sent packet is padded to. TCP passes 256 and 0 for 256-byte
        /// packets; USB passes 15 and 2 for 17. The checked casts throw OverflowException beyond
        /// int range.
        /// </summary>
        public Communication(uint maxDataSize, int headerSize, PacketTypes packetType)
        {
            bw.DoWork += new DoWorkEventHandler(Bw_DoWork);
            bw.ProgressChanged += new ProgressChangedEventHandler(Bw_ProgressChanged);
            bw.WorkerReportsProgress = true;
            PacketType = packetType;
            MAX_SEND_DATA_LENGTH = checked((int)maxDataSize);
            PACKET_LENGTH = checked((int)maxDataSize+headerSize);
        }
        public List<byte> Data = new List<byte>();
        /// <summary>
        /// Data is kept by reference, so the "App Update" bytes inserted at its front also appear
        /// in the caller's list, and a second call with the same list prefixes them again.
        /// IsCancelled is cleared before the worker starts so an earlier cancel does not stop this
        /// run.
        /// </summary>
        public void UpgradeFirmware(string hostName,int threadID,List<byte> data)
        {
            this.OperationType = OperationTypes.FirmwareUpgrade;
            this.Data = data;
            this.Data.InsertRange(0,GetCommandBytes(BOOT_APP_APPLICATION_FW_UPDATE_CMD));
            this.HostName = hostName;
            this.ThreadID = threadID;
            this.IsCancelled = false;
            // One worker serves the instance; a second call while it is busy makes RunWorkerAsync
            // throw InvalidOperationException.
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// The flag is seen by the send loop before the next packet. The panel is disconnected at
        /// once and "User Aborted" is reported as an Error, here only, not again by the worker.
        /// </summary>
        public void CancelOperation()
        {
            // When no upgrade is running the flag stays false, but the disconnect and the "User
            // Aborted" report still happen.
            if (this.IsInProgress)
            {
                this.IsCancelled = true;
            }
            DisconnectPanel();
            if (FirmwareUpgradeCompleted != null)
            {
                FirmwareUpgradeCompleted(this.ThreadID, "User Aborted", MessageTypes.Error);
            }

        }

        void Bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (FirmwareUpgradeProgress != null)
            {
                FirmwareUpgradeProgress(this.ThreadID, e.ProgressPercentage, (string)e.UserState);
            }
        }

        /// <summary>
        /// Order: parse packets, connect, enter boot mode, then send every packet. Whatever the
        /// path, the finally block reports once, unless CancelOperation already has, and
        /// disconnects.
        /// </summary>
        void Bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // These are declared outside the try so the catch and finally blocks see the outcome
            // reached so far; msg holds the error text from the subclass or from this method.
            bool IsSuccess = false;
            string msg = string.Empty;
            bool isCompleted = false;
            try
            {
                
                IsInProgress = true;
                switch (this.OperationType)
                {
                    case OperationTypes.FirmwareUpgrade:
                        {
                            bw.ReportProgress(1, "Extracting the data");
                            Logger.LogMessageToFile("Extracting the data", false);

                            // An empty list skips connecting, and the parser's msg is then
                            // reported as an Error by the finally block.
                            List<byte[]> buffer = ParseFirmwareUpgradePackets(out msg);
                            int count = buffer.Count;
                            if (buffer.Count > 0)
                            {
                                bw.ReportProgress(1, "Connecting to panel");
                                if (ConnectToPanel(this.HostName, out msg))
                                {
                                    bw.ReportProgress(1, "Reconnecting the panel in boot mode");
                                    // On failure msg keeps RestartInBootMode's err. When that is
                                    // empty, as after an exception there, the finally block
                                    // reports "Failed to complete the operation".
                                    if (RestartInBootMode(out msg))
                                    {
                                        bool isError = false;
                                        int progress = 1;
                                        for (int i = 0; i < count; i++)
                                        {
                                            // Cancellation and errors are checked only here,
                                            // before each packet, so a packet already being sent
                                            // finishes or times out first.
                                            if (this.IsCancelled || isError)
                                            {
                                                break;
                                            }
                                            // Progress is the share of packets sent before this
                                            // one, held in 1 to 99. With 10 packets, i = 0 gives
                                            // 0, raised to 1; i = 5 gives 50; i = 9 gives 90. The
                                            // checked multiply throws only past about 21 million
                                            // packets, and the catch turns that into a failure.
                                            progress = checked((i * 100) / count);
                                            if (progress <= 0)
                                            {
                                                progress = 1;
                                            }
                                            else if (progress >= 100)
                                            {
                                                progress = 99;
                                            }
                                            // This call carries no text, so
                                            // FirmwareUpgradeProgress receives a null message. The
                                            // next call repeats the percentage with a stage text
                                            // chosen only by packet index.
                                            bw.ReportProgress(progress);
                                            if (i < 0x02)
                                            {
                                                bw.ReportProgress(progress, "Erasing the flash data ");
                                            }
                                            else if (i == 0x02)
                                            {
                                                bw.ReportProgress(progress, "Updating data to the panel ");
                                            }
                                            else
                                            {
                                                bw.ReportProgress(progress, "...");
                                            }
                                            // Delay is in milliseconds and is read before every
                                            // packet; zero or less skips the pause.
                                            if (UpdateFirmware.Delay > 0)
                                            {
                                                System.Threading.Thread.Sleep(UpdateFirmware.Delay);
                                            }
                                           
                                            // ToList passes a copy, so the padding and headers
                                            // that SendData adds in place leave the parsed packet
                                            // untouched. The count it returns is not used;
                                            // failures surface as exceptions.
                                            SendData(buffer[i].ToList());
                                            #region ReceiveData On TCP
                                            if (this.PacketType == PacketTypes.TCP)
                                            {
                                                // A reply without "DT OK" sets isError, and the loop
                                                // stops at the next check. An empty reply, which
                                                // TCP.ReceiveData gives when the connection closes,
                                                // stops it at once. A read timeout throws into the
                                                // catch.
                                                List<byte> Response = ReceiveData();
                                                if (Response.Count > 0)
                                                {
                                                    string resp = System.Text.Encoding.ASCII.GetString(Response.ToArray());
                                                    if (!resp.Contains(CCP_DATA_TRANSFER_ACK))
                                                    {
                                                        msg = "ERROR: Data transfer aborted.";
                                                        isError = true;
                                                    }
                                                }
                                                else
                                                {
                                                    msg = "Panel Not responding";
                                                    isError = true;
                                                    break;
                                                }
                                            }
                                            #endregion
                                            // Set once the last packet is sent and, over TCP,
                                            // acknowledged. The catch block reports success
                                            // whenever this is already true.
                                            if (i == (count - 1) && (!this.IsCancelled && !isError))
                                            {
                                                isCompleted = true;// reached the last packet and still no error so try to mark as complete
                                            }
                                        }
                                        if (!this.IsCancelled && !isError)
                                        {

                                            if (isCompleted)
                                            {
                                                IsSuccess = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    msg = "Unable to connect to panel";
                                }
                            }
                        } break;
                    case OperationTypes.None:
                        break;
                    default:
                        break;
                }
                return;
            }
            catch (Exception)
            {
                // Transport exceptions, such as a TCP read timeout or a USB wait passing 60 s,
                // land here. msg keeps any text set before the throw; otherwise the default
                // failure text is reported.
                if (isCompleted)
                {
                    IsSuccess = true;
                }
                else
                {
                    IsSuccess = false;
                }
                return;
            }
            finally
            {
                IsInProgress = false;
                if (IsSuccess)
                {
                    msg = "Completed Successfully";
                }
                else if (string.IsNullOrEmpty(msg))
                {
                    msg = "Failed to complete the operation";
                }
                // Because DisconnectPanel runs on every path, after a cancel it is called a second
                // time.
                if (FirmwareUpgradeCompleted != null && !IsCancelled)
                {
                    FirmwareUpgradeCompleted(this.ThreadID, msg, IsSuccess == true ? MessageTypes.Success : MessageTypes.Error);
                }
                DisconnectPanel();
            }

        }

        public List<byte> GetCommandBytes(string CommandCode)
        {
            return System.Text.Encoding.ASCII.GetBytes(CommandCode).ToList();
        }

        /// <summary>
        /// The serial number is parsed as decimal and the last four uppercase hex digits are kept:
        /// "74565" gives 0x12345, so "FACP-2345". Values below 4096 are padded with zeros, so
        /// "4095" gives "FACP-0FFF"; non-numeric input throws FormatException.
        /// </summary>
        public static string ResolveHostName(string serialNumber)
        {
            // A negative value keeps its two's-complement digits: "-1" gives "FFFFFFFF", so
            // "FACP-FFFF". Values outside int range throw OverflowException.
            string tmp = Convert.ToInt32(serialNumber).ToString("X4");
            return "FACP-" + tmp.Substring(tmp.Length - 4);
        }

        /// <summary>
        /// Bw_DoWork relies on these rules. The parser reads Data and returns the packets, or an
        /// empty list with erMsg set. The two bool steps return false with a message in err.
        /// SendData and ReceiveData may throw, which the worker reports as a failure.
        /// </summary>
        public abstract bool ConnectToPanel(string HostName, out string err);
        public abstract bool RestartInBootMode(out string err);
        public abstract List<byte[]> ParseFirmwareUpgradePackets(out string erMsg);
        public abstract bool DisconnectPanel();
        public abstract int SendData(List<byte> data);
        public abstract List<byte> ReceiveData();

        /// <summary>
        /// Each byte becomes two uppercase hex digits and a space, so {0x0A, 0xFF} gives "0A FF "
        /// with a trailing space; an empty array gives an empty string.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            checked
            {
                foreach (byte b in ba)
                {
                    hex.AppendFormat("{0:X2} ", b);
                }
                return hex.ToString();
            }
        }

        public static string ByteArrayToString(List<byte> ba)
        {
            return ByteArrayToString(ba.ToArray());
        }
    }
}
