/*
 * Writes log lines to a file in the application's startup folder. The two byte-array overloads
 * format their bytes with Communication.ByteArrayToString and forward to the string overload. That
 * overload numbers and timestamps each line, opens the file in append mode under a static write
 * lock, writes the line and closes the file. Write failures are dropped.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
namespace BelbeZa.Model
{
    /// <summary>
    /// Appends lines to a file next to the executable. Error messages are always written; the
    /// others only when WriteLog is true.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// This shared counter is put in front of each line that passes the filter and is
        /// incremented once per such line.
        /// </summary>
        public static int logIndex = 1;
        public static bool WriteLog = false;
        static StreamWriter logFile = null;
        private static ReaderWriterLockSlim rwl = new ReaderWriterLockSlim();
        public static void LogMessageToFile(string exp, byte[] data, bool isError, string fileName = "FWUP.txt")
        {
            bool isLog = true;

            if (isError)
            {
                isLog = true;
            }
            else if (!WriteLog)
            {
                isLog = false;
            }

            if (isLog)
            {
                if (data != null && data.Length > 0)
                {
                    exp = exp + " " + Communication.ByteArrayToString(data);
                }
                LogMessageToFile(exp, isError, fileName);
            }
        }
        /// <summary>
        /// Unlike the overload above, empty or null data writes nothing here, even for errors.
        /// </summary>
        public static void LogMessageToFile(byte[] data, bool isError, string fileName = "FWUP.txt")
        {
            bool isLog = true;
            string exp = string.Empty;

            if (isError)
            {
                isLog = true;
            }
            else if (!WriteLog)
            {
                isLog = false;
            }

            if (isLog)
            {
                if (data != null && data.Length > 0)
                {
                    exp = Communication.ByteArrayToString(data);
                    LogMessageToFile(exp, isError, fileName);
                }
            }
        }

        public static void LogMessageToFile(string exp, bool isError, string fileName = "FWUP.txt")
        {
            bool isLog = true;
            if (isError)
            {
                isLog = true;
            }
            else if (!WriteLog)
            {
                isLog = false;
            }

            if (isLog)
            {
                try
                {
                    string curFile = Application.StartupPath + "\\" + fileName;
                    string logD = string.Format("{0:0000}  : {1} : {2}", logIndex++, DateTime.Now.ToString("mm:ss:fff"), exp);

                    rwl.EnterWriteLock();
                    using (
                    logFile = new StreamWriter(curFile, true))
                    {
                        if (logFile != null)
                        {
                            logFile.WriteLine(logD);
                            logFile.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    // Any I/O error drops the line without notice, so a logging failure does not
                    // interrupt the caller.
                    return;
                    
                }
                finally
                {
                    // The lock is released only if held, because an exception thrown before
                    // EnterWriteLock also reaches this block.
                    if (rwl.IsWriteLockHeld) rwl.ExitWriteLock();
                }
            }
        }
    }
}
