/*
 * Holds the P/Invoke declarations and the per-instance native state used to find, open and talk to
 * a HID device. Enumeration is a fixed sequence. unsafe_HidD_GetHidGuid fills MYGUID, and
 * unsafe_SetupDiGetClassDevs builds hDevInfo from it. Then, for each index,
 * unsafe_SetupDiEnumDeviceInterfaces fills mySP_DEVICE_INTERFACE_DATA, which the two detail calls
 * use to leave a path in DevicePathName. unsafe_CreateFile opens that path into HidHandle for
 * overlapped I/O, and the read and write wrappers pin their buffers with packed Overlapped
 * structures kept until the next call. Most wrappers catch exceptions and return 0, false or an
 * empty value.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace USBLibrary
{
    public class USBWINAPI
    {
        // ********************************************************************************
        // Constant and Structure Definitions
        // ********************************************************************************
        private const int DIGCF_PRESENT = 0x2;
        /// <summary>
        /// Passed together to SetupDiGetClassDevs so that only devices currently present and
        /// exposing the interface class are listed.
        /// </summary>
        private const int DIGCF_INTERFACEDEVICE = 0x10;

        private const UInt32 GENERIC_READ = 0x80000000;
        private const UInt32 GENERIC_WRITE = 0x40000000;

        private const UInt32 FILE_SHARE_READ = 0x1;
        private const UInt32 FILE_SHARE_WRITE = 0x2;
        /// <summary>
        /// Required so the handle can be used with ReadFileEx, WriteFileEx and the overlapped
        /// ReadFile.
        /// </summary>
        private const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        private const int OPEN_EXISTING = 3;

        /// <summary>
        /// Filled by unsafe_HidP_GetCaps. USBDevices treats a zero OutputReportByteLength as not
        /// yet loaded.
        /// </summary>
        public HIDP_CAPS myHIDP_CAPS;

        // ********************************************************************************
        // Structures
        // ********************************************************************************
        [StructLayout(LayoutKind.Sequential)]
        public struct GUID
        {
            /// <summary>
            /// Sequential layout with eight inline bytes, matching the native GUID that
            /// HidD_GetHidGuid writes.
            /// </summary>
            public Int32 Data1;
            public UInt16 Data2;
            public UInt16 Data3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] data4;
        }

        public struct SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// Set to Marshal.SizeOf of this struct before each enumeration call, as
            /// unsafe_SetupDiEnumDeviceInterfaces does.
            /// </summary>
            public int cbSize;
            public GUID InterfaceClassGuid;
            public int Flags;
            public UIntPtr Reserved;
        }

        public struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            /// <summary>
            /// unsafe_SetupDiGetDeviceInterfaceDetailx sets this to fixed values rather than the
            /// marshaled size. DevicePath is a 256-character inline buffer.
            /// </summary>
            public int cbSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string DevicePath;
        }

        /// <summary>
        /// Field order and the 17 reserved values follow the native HIDP_CAPS, so HidP_GetCaps can
        /// fill it by reference.
        /// </summary>
        public struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        // ********************************************************************************
        // Dll Entry Points
        // ********************************************************************************
        [DllImport("hid.dll", SetLastError = true)]
        private static extern void HidD_GetHidGuid(ref GUID lpHidGuid);

        /// <summary>
        /// Enumerator and parent window are pointers so that null can be passed for both.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern unsafe IntPtr SetupDiGetClassDevs(ref GUID lpHidGuid, int* Enumerator, int* hwndParent, int Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, Int32 DeviceInfoData, ref GUID lpHidGuid, Int32 MemberIndex, ref SP_DEVICE_INTERFACE_DATA lpDeviceInterfaceData);

        /// <summary>
        /// This overload passes a null detail buffer and so only asks for the required size.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern unsafe int SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA lpDeviceInterfaceData, int* aPtr, int detailSize, ref Int32 requiredSize, int* bPtr);

        /// <summary>
        /// This overload lets the marshaler hand over the managed detail struct to receive the
        /// device path.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern unsafe int SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA lpDeviceInterfaceData, ref SP_DEVICE_INTERFACE_DETAIL_DATA myPSP_DEVICE_INTERFACE_DETAIL_DATA, int detailSize, ref Int32 requiredSize, int* bPtr);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, UInt32 lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, UInt32 hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int CloseHandle(IntPtr hObject);

        /// <summary>
        /// Synchronous write on an int handle with no overlapped structure; OutputReport uses it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int WriteFile(int hFile, ref byte lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped);
        public delegate void WriteFileCompletionDelegate(uint dwErrorCode, uint dwNumberOfBytesTransfered, ref NativeOverlapped lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFileEx(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, [In] ref NativeOverlapped lpOverlapped, WriteFileCompletionDelegate lpCompletionRoutine);

        /// <summary>
        /// With SetLastError false this reads the raw thread error, which the runtime may already
        /// have changed. GetLastErrorMessage uses Marshal.GetLastWin32Error instead.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = false)]
        public static extern int GetLastError();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int FormatMessage(int dwFlags, string lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, string[] Arguments);

        /// <summary>
        /// Static, so handlers added through any USBDevices constructor are shared by all
        /// instances. The I/O completion callbacks invoke it.
        /// </summary>
        public static event HandleUSBLibraryError LogError;
        public delegate void HandleUSBLibraryError(string error);

        /// <summary>
        /// Path from the most recent detail call that returned one. An empty result leaves the
        /// earlier path in place.
        /// </summary>
        public string DevicePathName = string.Empty;

        /// <summary>
        /// IntPtr.Zero means no device is open. unsafe_CreateFile opens only in that state, and
        /// unsafe_CloseHandle returns to it.
        /// </summary>
        public IntPtr HidHandle = IntPtr.Zero;

        /// <summary>
        /// The overlapped packed by the last write and by the last read. Each keeps its buffer
        /// pinned until the next write or read frees it; by then the caller has waited for it.
        /// </summary>
        private unsafe NativeOverlapped* packedWrite = null;
        private unsafe NativeOverlapped* packedRead = null;


        /// <summary>
        /// Takes a raw pointer so a packed overlapped structure can be passed directly.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern unsafe bool ReadFile(IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, NativeOverlapped* lpOverlapped);

        /// <summary>
        /// Declared without SetLastError, so GetLastErrorMessage does not see this call's error.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool ReadFileEx(IntPtr hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, [In] ref NativeOverlapped lpOverlapped, ReadFileCompletionDelegate lpCompletionRoutine);
        public delegate void ReadFileCompletionDelegate(uint dwErrorCode, uint dwNumberOfBytesTransfered, ref NativeOverlapped lpOverlapped);

        [DllImport("Hid.dll", SetLastError = true)]
        private static extern int HidD_GetPreparsedData(IntPtr hObject, ref int pPHIDP_PREPARSED_DATA);

        [DllImport("Hid.dll", SetLastError = true)]
        private static extern int HidP_GetCaps(int pPHIDP_PREPARSED_DATA, ref HIDP_CAPS myPHIDP_CAPS);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SleepEx(uint dwMilliseconds, bool bAlertable);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("Kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObjectEx(IntPtr hHandle, uint dwMilliseconds, bool bAlertable);

        [DllImport("user32.dll")]
        private static extern uint MsgWaitForMultipleObjects(uint nCount, IntPtr[] pHandles, bool bWaitAll, uint dwMilliseconds, uint dwWakeMask);

        [DllImport("Kernel32.dll")]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        /// <summary>
        /// Runs only if an operation on the packed structure completes through the thread pool. It
        /// logs the code, then unpacks and frees the structure.
        /// </summary>
        private unsafe void DeviceWriteControlIOCompletionCallback(uint errorCode, uint numBytes, System.Threading.NativeOverlapped* nativeOverlapped)
        {
            try
            {
                LogError("In Callback, errorcode = " + errorCode);
            }
            finally
            {
                // Unpack and free the overlapped structure
                System.Threading.Overlapped.Unpack(nativeOverlapped);
                System.Threading.Overlapped.Free(nativeOverlapped);
            }
        }

        /// <summary>
        /// Read counterpart of the write callback, with the same logging and release.
        /// </summary>
        private unsafe void DeviceReadControlIOCompletionCallback(uint errorCode, uint numBytes, System.Threading.NativeOverlapped* nativeOverlapped)
        {
            try
            {
                LogError("In Callback, errorcode = " + errorCode);
            }
            finally
            {
                // Unpack and free the overlapped structure
                System.Threading.Overlapped.Unpack(nativeOverlapped);
                System.Threading.Overlapped.Free(nativeOverlapped);
            }
        }

        /// <summary>
        /// Must run before unsafe_SetupDiGetClassDevs, which reads MYGUID. A failure is swallowed
        /// and leaves MYGUID unchanged.
        /// </summary>
        public unsafe void unsafe_HidD_GetHidGuid()
        {
            try
            {
                HidD_GetHidGuid(ref MYGUID);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// -1 marks that no device-info set has been created yet.
        /// </summary>
        private IntPtr hDevInfo = new IntPtr(-1);
        private GUID MYGUID = new GUID();

        public unsafe IntPtr unsafe_SetupDiGetClassDevs()
        {
            // The set of the previous call is destroyed before a new one replaces it.
            if (hDevInfo != new IntPtr(-1))
            {
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
            // No enumerator and no parent window are given.
            hDevInfo = SetupDiGetClassDevs(ref MYGUID, null, null, (DIGCF_PRESENT | DIGCF_INTERFACEDEVICE));

            return hDevInfo;
        }

        /// <summary>
        /// Each enumeration call writes this and both detail calls read it, so the detail calls
        /// must follow the enumeration for the same index.
        /// </summary>
        private SP_DEVICE_INTERFACE_DATA mySP_DEVICE_INTERFACE_DATA;

        public int unsafe_SetupDiEnumDeviceInterfaces(Int32 memberIndex)
        {
            try
            {
                mySP_DEVICE_INTERFACE_DATA = new SP_DEVICE_INTERFACE_DATA();

                mySP_DEVICE_INTERFACE_DATA.cbSize = Marshal.SizeOf(mySP_DEVICE_INTERFACE_DATA);

                // Returns nonzero when an interface exists at memberIndex, and 0 past the last one
                // or on failure.
                return SetupDiEnumDeviceInterfaces(hDevInfo, 0, ref MYGUID, memberIndex, ref mySP_DEVICE_INTERFACE_DATA);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public unsafe int unsafe_SetupDiGetDeviceInterfaceDetail(ref int RequiredSize, int DeviceInterfaceDetailDataSize)
        {
            try
            {
                // With no detail buffer and a size of 0, only RequiredSize is written. Callers
                // pass that value on to unsafe_SetupDiGetDeviceInterfaceDetailx.
                return SetupDiGetDeviceInterfaceDetail(hDevInfo, ref mySP_DEVICE_INTERFACE_DATA, null, DeviceInterfaceDetailDataSize, ref RequiredSize, null);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private SP_DEVICE_INTERFACE_DETAIL_DATA myPSP_DEVICE_INTERFACE_DETAIL_DATA;

        public unsafe int unsafe_SetupDiGetDeviceInterfaceDetailx(ref int RequiredSize, int DeviceInterfaceDetailDataSize)
        {
            try
            {
                myPSP_DEVICE_INTERFACE_DETAIL_DATA = new SP_DEVICE_INTERFACE_DETAIL_DATA();

                myPSP_DEVICE_INTERFACE_DETAIL_DATA.cbSize = 8;

                int result = SetupDiGetDeviceInterfaceDetail(hDevInfo, ref mySP_DEVICE_INTERFACE_DATA, ref myPSP_DEVICE_INTERFACE_DETAIL_DATA, DeviceInterfaceDetailDataSize, ref RequiredSize, null);
                // A failed call is repeated once with cbSize 5 and the same arguments, and the
                // second result is returned whatever it is.
                if (result == 0)
                {
                    myPSP_DEVICE_INTERFACE_DETAIL_DATA.cbSize = 5;
                    result = SetupDiGetDeviceInterfaceDetail(hDevInfo, ref mySP_DEVICE_INTERFACE_DATA, ref myPSP_DEVICE_INTERFACE_DETAIL_DATA, DeviceInterfaceDetailDataSize, ref RequiredSize, null);
                }
                // After two failed calls DevicePathName still holds the earlier path.
                if (!string.IsNullOrEmpty(myPSP_DEVICE_INTERFACE_DETAIL_DATA.DevicePath))
                {
                    DevicePathName = myPSP_DEVICE_INTERFACE_DETAIL_DATA.DevicePath;
                }
                return result;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        
        public void unsafe_CreateFile(string deviceName)
        {
            if (HidHandle == IntPtr.Zero)
            {
                // Requests read and write access, shares the device with other openers, opens only
                // an existing device, and uses overlapped I/O.
                HidHandle = CreateFile(deviceName, (GENERIC_READ | GENERIC_WRITE), (FILE_SHARE_READ | FILE_SHARE_WRITE), 0, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, 0);
                // INVALID_HANDLE_VALUE means nothing was opened, so a later call tries again.
                if (HidHandle == new IntPtr(-1))
                {
                    HidHandle = IntPtr.Zero;
                }
            }
        }

        public int unsafe_CloseHandle(IntPtr closeObject)
        {
            try
            {
                // Cleared first so the next unsafe_CreateFile opens again even if CloseHandle
                // fails or throws.
                HidHandle = IntPtr.Zero;
                // Returns CloseHandle's result, which is nonzero on success.
                return CloseHandle(closeObject);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public unsafe bool unsafe_WriteFileEx(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, [In] ref NativeOverlapped lpOverlapped, WriteFileCompletionDelegate lpCompletionRoutine)
        {
            try
            {
                Overlapped overlapped = new Overlapped();

                // Only one packed write is held at a time: the previous one is freed here before
                // the new one is packed.
                if (packedWrite != null)
                {
                    Overlapped.Free(packedWrite);
                }
                packedWrite = overlapped.Pack(new IOCompletionCallback(DeviceWriteControlIOCompletionCallback), lpBuffer);

                // The native call uses the caller's lpOverlapped; the packed structure only keeps
                // lpBuffer pinned.
                return WriteFileEx(hFile, lpBuffer, nNumberOfBytesToWrite, ref lpOverlapped, lpCompletionRoutine);
            }
            catch (Exception)
            {
            }
            return false;
        }

        public unsafe bool unsafe_ReadFileEx(IntPtr hFile, ref byte[] lpBuffer, uint nNumberOfBytesToRead, [In] ref NativeOverlapped lpOverlapped, ReadFileCompletionDelegate lpCompletionRoutine)
        {
            try
            {
                Overlapped overlapped = new Overlapped();

                // Packing with lpBuffer as user data pins the buffer, as in unsafe_WriteFileEx.
                if (packedRead != null)
                {
                    Overlapped.Free(packedRead);
                }
                packedRead = overlapped.Pack(new IOCompletionCallback(DeviceReadControlIOCompletionCallback), lpBuffer);

                return ReadFileEx(hFile, lpBuffer, nNumberOfBytesToRead, ref lpOverlapped, lpCompletionRoutine);
            }
            catch (Exception)
            {
            }
            return false;
        }

        public string GetLastErrorMessage()
        {
            try
            {
                // FormatMessage writes at most Capacity characters, here 255.
                StringBuilder strError = new StringBuilder(255);
                // Returns the error saved by the latest P/Invoke on this thread declared with
                // SetLastError, so this must run before any other such call.
                int iError = Marshal.GetLastWin32Error();
                int iFlags = 0x1000;//FORMAT_MESSAGE_FROM_SYSTEM

                // Language id 0 lets the system choose the language. If the call fails, strError
                // stays empty and an empty string comes back.
                FormatMessage(iFlags, null, iError, 0, strError, strError.Capacity, null);

                return strError.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        public unsafe void unsafe_ReadFile(out byte[] readBytes, uint readFileLength, ref NativeOverlapped lpOverlapped)
        {
            uint NumberOfBytesRead = 0;
            // Allocated before the try so the out parameter is assigned even if packing or the
            // native call throws.
            readBytes = new byte[readFileLength];
            try
            {
                Overlapped overlapped = new Overlapped();

                // The packed structure pins readBytes while the read fills it. The handle is not bound
                // to the thread pool, since ReadFileEx and WriteFileEx use it too, so
                // DeviceReadControlIOCompletionCallback does not run, and the next read frees it.
                if (packedRead != null)
                {
                    Overlapped.Free(packedRead);
                }
                packedRead = overlapped.Pack(new IOCompletionCallback(DeviceReadControlIOCompletionCallback), readBytes);

                // The packed pointer is the overlapped argument. The return value and
                // NumberOfBytesRead are not checked; the data arrives in readBytes as the read
                // completes.
                ReadFile(HidHandle, readBytes, readFileLength, out NumberOfBytesRead, packedRead);
            }
            catch (Exception)
            {
            }
        }

        public int unsafe_HidD_GetPreparsedData(IntPtr hObject, ref int pPHIDP_PREPARSED_DATA)
        {
            try
            {
                // Writes a pointer to the device's preparsed data into the int. A nonzero return
                // means success.
                return HidD_GetPreparsedData(hObject, ref pPHIDP_PREPARSED_DATA);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public int unsafe_HidP_GetCaps(int pPreparsedData)
        {
            try
            {
                // Replaced before the call, so the earlier caps are gone even if the call fails.
                myHIDP_CAPS = new HIDP_CAPS();
                return HidP_GetCaps(pPreparsedData, ref myHIDP_CAPS);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public uint unsafe_SleepEx(uint milliseconds, bool alertable)
        {
            try
            {
                // An alertable wait returns early with WAIT_IO_COMPLETION when a queued completion
                // routine runs during it.
                return SleepEx(milliseconds, alertable);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public uint unsafe_WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds)
        {
            try
            {
                return WaitForSingleObject(hHandle, dwMilliseconds);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public uint unsafe_WaitForSingleObjectEx(IntPtr hHandle, uint milliseconds, bool alertable)
        {
            try
            {
                return WaitForSingleObjectEx(hHandle, milliseconds, alertable);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public uint unsafe_MsgWaitForMultipleObjects(uint nCount, IntPtr[] pHandles, bool bWaitAll, uint dwMilliseconds, uint dwWakeMask)
        {
            try
            {
                // Unlike the other waits, this one also wakes for window messages that match
                // dwWakeMask.
                return MsgWaitForMultipleObjects(nCount, pHandles, bWaitAll, dwMilliseconds, dwWakeMask);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public IntPtr unsafe_CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName)
        {
            try
            {
                // On an exception this returns IntPtr.Zero, the same value CreateEvent gives on
                // failure.
                return CreateEvent(lpEventAttributes, bManualReset, bInitialState, lpName);
            }
            catch (Exception)
            {
                return new IntPtr();
            }
        }
    }
}
