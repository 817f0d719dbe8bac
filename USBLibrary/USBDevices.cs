/*
 * Wraps one HID device, found either by vendor and product strings or by an exact interface path,
 * and exposes asynchronous reads and writes on it. Connect enumerates present HID interfaces,
 * opens the first match and loads its capabilities. Write and Read start WriteFileEx and
 * ReadFileEx calls whose completion routines set WriteComplete and ReadComplete. Those routines
 * run only while the issuing thread sits in an alertable wait, which is why SleepEx and the other
 * wait wrappers are exposed. The open handle, the enumeration set and the last path all live in
 * the single USBWINAPI instance held in USB.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace USBLibrary
{
    /// <summary>
    /// Contract implemented by USBDevices. Disconnect, USBDevicePath, the wait wrappers and
    /// ReadCompletedEvent exist only on the class.
    /// </summary>
    public interface IUSB
    {
        bool Connected { get; }
        bool ReadComplete { get; }
        bool WriteComplete { get; }
        bool ReadThreadComplete { get; }
        bool WriteThreadComplete { get; }
        void initializeObject(string vendorID, string productID);
        uint GetOutputReportByteLength();
        string GetLastError();
        bool Write(byte[] lpBuffer, uint nNumberOfBytesToWrite, ref NativeOverlapped lpOverlapped);
        void ReadFile(out byte[] readBytes, uint fileLength, ref NativeOverlapped readOverlap);
        bool Read(out byte[] lpBuffer, uint nNumberOfBytesToRead, ref NativeOverlapped lpOverlapped);
        uint SleepEx(uint Milliseconds, bool Alertable);
        List<string> getDevices(bool useVendorID);
        bool Connect(string uniqueDevicePath);
    }

    public class USBDevices : IUSB
    {
        /// <summary>
        /// Holds the enumeration index of the matched interface, not a count. Each enumeration
        /// resets it to 0.
        /// </summary>
        private int deviceCount = 0;
        private string devicePath = string.Empty;
        private string vendorID = string.Empty;
        private string productID = string.Empty;
        private bool connectionState = false;
        private bool writeFinished = false;
        private bool readFinished = false;
        /// <summary>
        /// Holds the native handle, the device-info set and the last enumerated path, so every call
        /// on this object shares and overwrites that state.
        /// </summary>
        private USBWINAPI USB = new USBWINAPI();
        /// <summary>
        /// These delegates are kept in fields so the completion routines handed to native code stay
        /// reachable while an operation is pending.
        /// </summary>
        private USBWINAPI.WriteFileCompletionDelegate writeDelegate;
        private USBWINAPI.ReadFileCompletionDelegate readDelegate;
        private string fullUSBString = string.Empty;

        public USBDevices(string vID, string pID, USBWINAPI.HandleUSBLibraryError errorHandler)
        {
            // LogError is static, so the handler applies to every USBWINAPI instance, and each
            // construction subscribes it again.
            USBWINAPI.LogError += errorHandler;
            vendorID = vID;
            productID = pID;
            // Connect does not touch the completion delegates, so creating them after it is fine.
            Connect();
            writeDelegate = new USBWINAPI.WriteFileCompletionDelegate(WriteFileExFinished);
            readDelegate = new USBWINAPI.ReadFileCompletionDelegate(ReadFileExFinished);
        }

        public USBDevices(string vID, string pID, string uniquePath, USBWINAPI.HandleUSBLibraryError errorHandler)
        {
            USBWINAPI.LogError += errorHandler;
            vendorID = vID;
            productID = pID;
            Connect(uniquePath);
            writeDelegate = new USBWINAPI.WriteFileCompletionDelegate(WriteFileExFinished);
            readDelegate = new USBWINAPI.ReadFileCompletionDelegate(ReadFileExFinished);
        }

        public USBDevices()
        {

        }

        /// <summary>
        /// Sets the same fields as the vID/pID constructor but subscribes no error handler; this is
        /// the setup path after the parameterless constructor, which sets nothing.
        /// </summary>
        public void initializeObject(string vID, string pID)
        {
            vendorID = vID;
            productID = pID;
            Connect();
            writeDelegate = new USBWINAPI.WriteFileCompletionDelegate(WriteFileExFinished);
            readDelegate = new USBWINAPI.ReadFileCompletionDelegate(ReadFileExFinished);
        }

        public uint GetOutputReportByteLength()
        {
            int preparsedDataPointer = 0;
            if (Connected)
            {
                // An OutputReportByteLength of 0 is taken to mean the caps are not loaded yet.
                // They are fetched only while connected; otherwise the stored value, possibly 0,
                // is returned.
                if (USB.myHIDP_CAPS.OutputReportByteLength == 0)
                {
                    if (USB.unsafe_HidD_GetPreparsedData(USB.HidHandle, ref preparsedDataPointer) != 0)
                    {
                        USB.unsafe_HidP_GetCaps(preparsedDataPointer);
                    }
                }
            }
            return USB.myHIDP_CAPS.OutputReportByteLength;
        }

        public string GetLastError()
        {
            return USB.GetLastErrorMessage();
        }

        public bool Write(byte[] lpBuffer, uint nNumberOfBytesToWrite, ref NativeOverlapped lpOverlapped)
        {
            // Cleared before the call so WriteComplete turns true only when WriteFileExFinished
            // runs for this write, during an alertable wait on this thread.
            writeFinished = false;
            return USB.unsafe_WriteFileEx(USB.HidHandle, lpBuffer, nNumberOfBytesToWrite, ref lpOverlapped, writeDelegate);
        }

        /// <summary>
        /// Completion routine for WriteFileEx. The error code and byte count are dropped; only the
        /// flag is kept.
        /// </summary>
        private void WriteFileExFinished(uint dwErrorCode, uint dwNumberOfBytesTransfered, ref NativeOverlapped lpOverlapped)
        {
            writeFinished = true;
        }

        /// <summary>
        /// Issues an overlapped ReadFile with no completion routine. readBytes is allocated inside
        /// unsafe_ReadFile and filled as the read completes, and this path never sets readFinished
        /// back to true.
        /// </summary>
        public void ReadFile(out byte[] readBytes, uint fileLength, ref NativeOverlapped readOverlap)
        {
            readFinished = false;
            USB.unsafe_ReadFile(out readBytes, fileLength, ref readOverlap);
        }

        public bool Read(out byte[] lpBuffer, uint nNumberOfBytesToRead, ref NativeOverlapped lpOverlapped)
        {
            readFinished = false;
            // A fresh buffer of the requested size is handed out before the read starts. Native
            // code fills it later, so it should not be reused until ReadComplete is true.
            lpBuffer = new byte[nNumberOfBytesToRead];
            return USB.unsafe_ReadFileEx(USB.HidHandle, ref lpBuffer, nNumberOfBytesToRead, ref lpOverlapped, readDelegate);
        }

        /// <summary>
        /// Raised from ReadFileExFinished, on the thread that called Read, while that thread waits
        /// alertably.
        /// </summary>
        public event EventHandler<EventInfo> ReadCompletedEvent;

        public class EventInfo : EventArgs
        {
            public uint error = 0;
            public uint readBytes = 0;
        }

        private void ReadFileExFinished(uint dwErrorCode, uint dwNumberOfBytesTransfered, ref NativeOverlapped lpOverlapped)
        {
            EventInfo eventInfo = new EventInfo();
            eventInfo.error = dwErrorCode;
            eventInfo.readBytes = dwNumberOfBytesTransfered;
            // Handlers run before readFinished is set, so ReadComplete is still false inside a
            // handler.
            ReadCompletedEvent?.Invoke(this, eventInfo);
            readFinished = true;
        }

        /// <summary>
        /// For each index, the first detail call reports the size needed and the second reads the
        /// path into USB.DevicePathName. The loop stops at the first index that
        /// SetupDiEnumDeviceInterfaces rejects.
        /// </summary>
        public List<string> getDevices(bool useVendorID)
        {
            List<string> deviceStrings = new List<string>();
            deviceCount = 0;
            int memberIndex = -1;
            int value;
            int requiredSize = 0;
            devicePath = string.Empty;
            USB.unsafe_HidD_GetHidGuid();
            USB.unsafe_SetupDiGetClassDevs();
            memberIndex = 0;
            requiredSize = 0;
            value = 1;
            while (value != 0)
            {
                value = USB.unsafe_SetupDiEnumDeviceInterfaces(memberIndex);
                if (value == 0) break;
                USB.unsafe_SetupDiGetDeviceInterfaceDetail(ref requiredSize, 0);
                USB.unsafe_SetupDiGetDeviceInterfaceDetailx(ref requiredSize, requiredSize);
                if (useVendorID)
                {
                    //see if this is our device
                    string matchingString = vendorID;
                    // The comparison is case-sensitive and IndexOf > 0 ignores a match at position
                    // 0. For example, with vendorID "1234" a path containing "vid_1234" is kept,
                    // and productID plays no part here.
                    if (USB.DevicePathName.IndexOf(matchingString) > 0)
                    {
                        //this is the device we are looking for
                        deviceStrings.Add(USB.DevicePathName);
                    }
                }
                else
                {
                    deviceStrings.Add(USB.DevicePathName);
                }
                memberIndex++;

            }
            return deviceStrings;
        }

        public bool Connected
        {
            get { return connectionState; }
        }

        public bool Disconnect()
        {
            connectionState = false;
            // unsafe_CloseHandle also resets HidHandle, so a later Connect opens a new handle.
            return USB.unsafe_CloseHandle(USB.HidHandle) == 0;
        }

        public bool ReadComplete
        {
            get { return readFinished; }
        }

        public bool WriteComplete
        {
            get { return writeFinished; }
        }

        public string USBDevicePath
        {
            get { return fullUSBString; }
        }

        public bool ReadThreadComplete
        {
            // Always true; no worker threads are used for reads or writes.
            get { return true; }
        }

        public bool WriteThreadComplete
        {
            get { return true; }
        }

        public bool Connect(string uniqueDevicePath = "")
        {
            bool returnValue = false;
            int memberIndex = -1;
            int lastResult;
            int value;
            int requiredSize = 0;
            deviceCount = 0;
            devicePath = string.Empty;
            USB.unsafe_HidD_GetHidGuid();
            USB.unsafe_SetupDiGetClassDevs();
            lastResult = -1;
            memberIndex = 0;
            requiredSize = 0;
            value = -1;
            // The loop ends when enumeration returns 0 or when a match breaks out of it.
            while (lastResult != 0)
            {
                lastResult = USB.unsafe_SetupDiEnumDeviceInterfaces(memberIndex);
                value = USB.unsafe_SetupDiGetDeviceInterfaceDetail(ref requiredSize, 0);
                value = USB.unsafe_SetupDiGetDeviceInterfaceDetailx(ref requiredSize, requiredSize);

                // With vendorID "1234" and productID "5678" the search text is "1234&pid5678", so
                // both IDs are matched exactly as given, joined by "&pid".
                string matchingString = vendorID + "&pid" + productID;
                // Without a unique path, a match is a case-sensitive IndexOf past position 0. With
                // a unique path, the whole path must equal it, ignoring case.
                if ((string.IsNullOrWhiteSpace(uniqueDevicePath) && USB.DevicePathName.IndexOf(matchingString) > 0)
                    ||
                    (!string.IsNullOrWhiteSpace(uniqueDevicePath) && USB.DevicePathName.ToLower() == uniqueDevicePath.ToLower()))
                {
                    //this is the device we are looking for
                    fullUSBString = USB.DevicePathName;
                    deviceCount = memberIndex;
                    devicePath = USB.DevicePathName;
                    returnValue = true;
                    // Re-enumerates the same index and re-reads the detail with requiredSize
                    // reset, which refreshes the interface data and DevicePathName before the
                    // open.
                    USB.unsafe_SetupDiEnumDeviceInterfaces(memberIndex);
                    requiredSize = 0;
                    value = USB.unsafe_SetupDiGetDeviceInterfaceDetail(ref requiredSize, 0);
                    value = USB.unsafe_SetupDiGetDeviceInterfaceDetailx(ref requiredSize, requiredSize);

                    // Opens only if no handle is held. A failed open leaves HidHandle at zero, and
                    // the steps below still run.
                    USB.unsafe_CreateFile(devicePath);
                    // Reads the error saved by the most recent P/Invoke declared with
                    // SetLastError, here CreateFile. Its message is printed to the console only
                    // when the code is nonzero.
                    System.ComponentModel.Win32Exception w32ex = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    string errorCode = w32ex.Message;
                    if (w32ex.NativeErrorCode != 0 && !string.IsNullOrEmpty(errorCode))
                    {
                        Console.WriteLine(errorCode);
                    }

                    int preparsedDataPointer = 0;
                    // Stores the capabilities in USB.myHIDP_CAPS, which GetOutputReportByteLength
                    // reads later.
                    USB.unsafe_HidD_GetPreparsedData(USB.HidHandle, ref preparsedDataPointer);
                    USB.unsafe_HidP_GetCaps(preparsedDataPointer);
                    break;
                }
                ++memberIndex;
            }
            // Connected records only whether a path matched, not whether the open or the caps
            // calls succeeded.
            connectionState = returnValue;
            // True only if a path matched and the last enumeration and detail calls both returned
            // 1. For example, a match whose second detail call returned 0 leaves Connected true
            // but returns false.
            return returnValue & ((lastResult == 1) && (value == 1));
        }

        /// <summary>
        /// An alertable wait here is what lets queued ReadFileEx and WriteFileEx completion
        /// routines run on this thread.
        /// </summary>
        public uint SleepEx(uint Milliseconds, bool Alertable)
        {
            return USB.unsafe_SleepEx(Milliseconds, Alertable);
        }

        public uint WaitForSingleObjectEx(IntPtr handle, uint Milliseconds, bool Alertable)
        {
            return USB.unsafe_WaitForSingleObjectEx(handle, Milliseconds, Alertable);
        }

        public uint WaitForSingleObject(IntPtr handle, uint Milliseconds)
        {
            return USB.unsafe_WaitForSingleObject(handle, Milliseconds);
        }

        public uint MsgWaitForMultipleObjects(uint nCount, IntPtr[] pHandles, bool bWaitAll, uint dwMilliseconds, uint dwWakeMask)
        {
            return USB.unsafe_MsgWaitForMultipleObjects(nCount, pHandles, bWaitAll, dwMilliseconds, dwWakeMask);
        }

        public IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName)
        {
            return USB.unsafe_CreateEvent(lpEventAttributes, bManualReset, bInitialState, lpName);
        }

        /// <summary>
        /// IntPtr.Zero while no device is open.
        /// </summary>
        public IntPtr HIDHandle {
            get { return USB.HidHandle; }
        }
    }
}
