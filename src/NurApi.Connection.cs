/*
 * Wraps a native NUR module handle, hApi, for connecting, diagnostics, logging, setup files and
 * event subscription. Construction either creates a new handle or attaches to an existing one. It
 * then reads the native DLL version into oldNative and natVersion and registers a managed
 * notification callback. Most instance methods check hApi, call the matching NurApiDll function
 * and turn a nonzero result into a NurApiException. Static enumerators collect COM ports and USB
 * devices into shared static lists through native callbacks, and conversion helpers read event
 * byte buffers as structures. Dispose detaches the callback before it frees the handle and any tag
 * storage buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace NurApiDotNet
{
    /// <summary>
    /// Class for communication with NUR module.
    /// 
    /// NurApi internally updates ApiDevInfo structure which contains all device information.
    /// It is updated every time a command is sent.
    /// </summary>
    public partial class NurApi
    {
        /// <summary>
        /// Unmanaged buffer for tag storage updates; Dispose frees it when it is non-zero and
        /// resets the matching length field.
        /// </summary>
        IntPtr hUpdateTagStorageMem = IntPtr.Zero;

        /// <summary>
        /// Returns the mode character that the native call writes through the ref argument. The 'X'
        /// seed is only the value passed in; a nonzero error code throws, so it is never returned
        /// on failure.
        /// </summary>
        public char GetMode()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            char mode='X';
            int err = NurApiDll.NurApiGetMode(hApi, ref mode);
            if (err != 0)
                throw new NurApiException("NurApiGetMode", err);

            return mode;
        }

        public void EnterBoot()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiEnterBoot(hApi);
            if (err != 0)
                throw new NurApiException("NurApiEnterBoot", err);
        }

        public void ModuleRestart()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiModuleRestart(hApi);
            if (err != 0)
                throw new NurApiException("NurApiModuleRestart", err);
        }


        /// <summary>
        /// The buffer and its length go to the native call as separate arguments, and dataLen is
        /// not compared with data.Length here, so the caller must keep the two consistent.
        /// </summary>
        public void ContCarrier(byte[] data, uint dataLen)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiContCarrier(hApi, data, dataLen);
            if (err != 0)
                throw new NurApiException("NurApiContCarrier", err);
        }

        /// <summary>
        /// Ends a carrier started by ContCarrier; like the other methods, it throws when the native
        /// call returns a nonzero code.
        /// </summary>
        public void StopContCarrier()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiStopContCarrier(hApi);
            if (err != 0)
                throw new NurApiException("NurApiStopContCarrier", err);
        }

        /// <summary>
        /// Uses a 64-entry buffer, so at most 64 channel results can come back.
        /// </summary>
        public ScanChannelInfo[] ScanChannels()
        {
            return ScanChannels(64);
        }

        /// <summary>
        /// Allocates room for maxChannels structures and lets the native call fill them. The ref
        /// count goes in as the capacity and comes back as the number of entries actually written,
        /// and only that many are copied out. For example, maxChannels 64 with a 16-byte structure
        /// allocates 1024 bytes; if the native side reports 10, the result has 10 elements.
        /// </summary>
        public ScanChannelInfo[] ScanChannels(int maxChannels)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int n = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ScanChannelInfo));
            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(maxChannels * n);
            uint numChannels = (uint)maxChannels;
            int err = NurApiDll.NurApiScanChannels(hApi, ptr, ref numChannels);
            // The buffer is freed on the error path too, before the exception is thrown.
            if (err != 0)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                throw new NurApiException("NurApiScanChannels", err);
            }

            // Sized from the count the native call returned, not from maxChannels, so the loop
            // reads only filled entries.
            ScanChannelInfo[] scanr = new ScanChannelInfo[numChannels];
            for (int i = 0; i < scanr.Length; i++)
            {
                // Each entry sits n bytes after the previous one. For example, with n = 12, entry
                // 3 starts at ptr + 36. ToInt64 keeps the whole 64-bit address.
                IntPtr p = new IntPtr(ptr.ToInt64() + (n * i));
                scanr[i] = (ScanChannelInfo)System.Runtime.InteropServices.Marshal.PtrToStructure(p, typeof(ScanChannelInfo));
            }

            // Every entry has already been marshalled into managed copies, so the unmanaged block
            // can be released.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);

            return scanr;
        }

        /// <summary>
        /// Measures without a frequency argument; the overload below passes one to the separate
        /// Freq native function.
        /// </summary>
        public ReflectedPowerInfo GetReflectedPower()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            ReflectedPowerInfo rpw = new ReflectedPowerInfo();
            int err = NurApiDll.NurApiGetReflectedPower(hApi, ref rpw);
            if (err != 0)
                throw new NurApiException("NurApiGetReflectedPower", err);

            return rpw;
        }

        public ReflectedPowerInfo GetReflectedPower(uint freq)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            ReflectedPowerInfo rpw = new ReflectedPowerInfo();
            int err = NurApiDll.NurApiGetReflectedPowerFreq(hApi, freq, ref rpw);
            if (err != 0)
                throw new NurApiException("NurApiGetReflectedPowerFreq", err);

            return rpw;
        }

        /// <summary>
        /// The native call returns an integer that is scaled down by 1000. For example, a raw value
        /// of -12345 becomes -12.345.
        /// </summary>
        public double GetReflectedPowerValue(uint freq)
        {
            int value = 0;

            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiGetReflectedPowerValue(hApi, freq, ref value);
            if (err != 0)
                throw new NurApiException("GetReflectedPowerValue", err);

            return value / 1000.0;
        }


        #region "Connecting"

        /// <summary>
        /// Native callback that COMPortEnum receives once per port found. It appends to the static
        /// comports list and returns 1 on every call.
        /// </summary>
        private static int COMPortEnum(int port, string friendlyname, IntPtr arg)
        {
            ComPort tmpPort = new ComPort();
            tmpPort.port = port;
            tmpPort.friendlyName = friendlyname;
            comports.Add(tmpPort);

            return 1;
        }

        /// <summary>
        /// Clears the static comports list and refills it through COMPortEnum, then returns that
        /// same list instance. A list returned by an earlier call is emptied and refilled as well,
        /// and all NurApi instances share it.
        /// </summary>
        public static List<ComPort> EnumerateComPorts()
        {
            comports.Clear();
            NurApiDll.NurCOMEnumPortFunction ecfp = new NurApiDll.NurCOMEnumPortFunction(COMPortEnum);
            NurApiDll.NurCOMEnumeratePorts(Marshal.GetFunctionPointerForDelegate(ecfp), IntPtr.Zero);
            // Keeps the delegate reachable until the native enumeration has returned, so the
            // function pointer handed to native code stays valid while it is called.
            GC.KeepAlive(ecfp);
            
            return comports;
        }

        /// <summary>
        /// Native callback that receives each USB device path and name and appends an entry to the
        /// static usbdevices list; it returns 1 on every call.
        /// </summary>
        private static int USBDeviceEnum(String devPath, string friendlyname, IntPtr arg)
        {
            UsbDevice tmpDevice = new UsbDevice();
            tmpDevice.devPath = devPath;
            tmpDevice.friendlyName = friendlyname;
            usbdevices.Add(tmpDevice);

            return 1;
        }

        /// <summary>
        /// Works like EnumerateComPorts: it clears the shared usbdevices list, fills it through
        /// USBDeviceEnum and returns the same list object.
        /// </summary>
        public static List<UsbDevice> EnumerateUsbDevices()
        {
            usbdevices.Clear();
            NurApiDll.NurUSBEnumDeviceFunction eudf = new NurApiDll.NurUSBEnumDeviceFunction(USBDeviceEnum);
            NurApiDll.NurUSBEnumerateDevices(Marshal.GetFunctionPointerForDelegate(eudf), IntPtr.Zero);
            // Prevents collection of the delegate before NurUSBEnumerateDevices has finished
            // calling back through its pointer.
            GC.KeepAlive(eudf);

            return usbdevices;
        }

        public void ConnectIntegratedReader()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiConnectIntegratedReader(hApi);
            if (err != 0)
                throw new NurApiException("NurApiConnectIntegratedReader", err);
        }

        public void ConnectSerialPort(int comNumber, int baudrate)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiConnectSerialPort(hApi, comNumber, baudrate);
            if (err != 0)
                throw new NurApiException("NurApiConnectSerialPort", err);
        }

        /// <summary>
        /// Same as the two-argument overload, using the class constant DEFAULT_BAUDRATE.
        /// </summary>
        public void ConnectSerialPort(int comNumber)
        {
            ConnectSerialPort(comNumber, DEFAULT_BAUDRATE);
        }

        public void ConnectSocket(string ip, int port)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiConnectSocket(hApi, ip, port);
            if (err != 0)
                throw new NurApiException("NurApiConnectSocket", err);
        }

        public void ConnectUsb(string devpath)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiConnectUsb(hApi, devpath);
            if (err != 0)
                throw new NurApiException("NurApiConnectUsb", err);
        }

        public void SetUsbAutoConnect(bool useAutoConnect)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiSetUsbAutoConnect(hApi, useAutoConnect);
            if (err != 0)
                throw new NurApiException("NurApiSetUsbAutoConnect", err);
        }

        /// <summary>
        /// The native getter takes no handle argument, yet this method still throws when hApi is
        /// invalid.
        /// </summary>
        public bool GetUsbAutoConnect()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            return NurApiDll.NurApiGetUsbAutoConnect();
        }

        /// <summary>
        /// Unlike the other methods, this one does not throw when hApi is invalid; it returns
        /// false. A native result of 0 means connected, and any other code counts as not connected.
        /// </summary>
        public bool IsConnected()
        {
            if (hApi != INVALID_HANDLE_VALUE)
            {
                int err = NurApiDll.NurApiIsConnected(hApi);
                return (err == 0); // we are connected
            }
            return false;
        }

        /// <summary>
        /// Constructs or reconstructs communication with NUR module.
        /// 
        /// It sets NurApi in NUR_OP_MODE_APP mode.
        /// </summary>
        public void Connect()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiConnect(hApi);
            if (err != 0)
                throw new NurApiException("NurApiConnect", err);
        }

        /// <summary>
        /// Stops communication with NUR module.
        /// </summary>
        public void Disconnect()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiDisconnect(hApi);
            if (err != 0)
                throw new NurApiException("NurApiDisconnect", err);
        }

        #endregion

        #region "Conversions"

        /// <summary>
        /// Copies the managed bytes into an unmanaged block of the same length and reads a
        /// DevInfoData from it. PtrToStructure reads the marshalled size of the structure, so the
        /// array must be at least that long. A null array throws when its Length is read.
        /// </summary>
        public static DevInfoData ArrayToInfoData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            DevInfoData dev = (DevInfoData)Marshal.PtrToStructure(ptr2, typeof(DevInfoData));
            Marshal.FreeHGlobal(ptr2);

            return dev;
        }

        /// <summary>
        /// Same copy-and-marshal pattern as ArrayToInfoData, for ClientInfoData; the array must
        /// cover the structure's marshalled size.
        /// </summary>
        public static ClientInfoData ArrayToClientInfoData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            ClientInfoData info = (ClientInfoData)Marshal.PtrToStructure(ptr2, typeof(ClientInfoData));
            Marshal.FreeHGlobal(ptr2);

            return info;

        }

        /// <summary>
        /// Same pattern for PeriodicInventoryData; the block is freed only after the structure has
        /// been copied out into the returned value.
        /// </summary>
        public static PeriodicInventoryData ArrayToInvData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            PeriodicInventoryData inv = (PeriodicInventoryData)Marshal.PtrToStructure(ptr2, typeof(PeriodicInventoryData));
            Marshal.FreeHGlobal(ptr2);

            return inv;
        }

        /// <summary>
        /// Same pattern for PrgProgressData.
        /// </summary>
        public static PrgProgressData ArrayToPrgProgressData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            PrgProgressData dat = (PrgProgressData)Marshal.PtrToStructure(ptr2, typeof(PrgProgressData));
            Marshal.FreeHGlobal(ptr2);

            return dat;
        }

        /// <summary>
        /// Same pattern for TraceTagData.
        /// </summary>
        public static TraceTagData ArrayToTraceTagData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            TraceTagData dat = (TraceTagData)Marshal.PtrToStructure(ptr2, typeof(TraceTagData));
            Marshal.FreeHGlobal(ptr2);

            return dat;
        }

        /// <summary>
        /// Same pattern for IOChangeData.
        /// </summary>
        public static IOChangeData ArrayToIOChangeData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            IOChangeData dat = (IOChangeData)Marshal.PtrToStructure(ptr2, typeof(IOChangeData));
            Marshal.FreeHGlobal(ptr2);

            return dat;
        }

        /// <summary>
        /// Same pattern for TriggerReadData.
        /// </summary>
        public static TriggerReadData ArrayToTriggerReadData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            TriggerReadData dat = (TriggerReadData)Marshal.PtrToStructure(ptr2, typeof(TriggerReadData));
            Marshal.FreeHGlobal(ptr2);

            return dat;
        }

        /// <summary>
        /// Same pattern for InventoryStreamData.
        /// </summary>
        public static InventoryStreamData ArrayToInventoryStreamData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            InventoryStreamData dat = (InventoryStreamData)Marshal.PtrToStructure(ptr2, typeof(InventoryStreamData));
            Marshal.FreeHGlobal(ptr2);

            return dat;
        }

        /// <summary>
        /// Same pattern for NXPAlarmStreamData.
        /// </summary>
        public static NXPAlarmStreamData ArrayToNXPAlarmStreamData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            NXPAlarmStreamData dat = (NXPAlarmStreamData)Marshal.PtrToStructure(ptr2, typeof(NXPAlarmStreamData));
            Marshal.FreeHGlobal(ptr2);

            return dat;
        }

        /// <summary>
        /// Same pattern for EPCEnumStreamData; the buffer length comes only from the array, with no
        /// check against the structure size.
        /// </summary>
        public static EPCEnumStreamData ArrayToEPCEnumStreamData(byte[] ptr)
        {
            IntPtr ptr2 = Marshal.AllocHGlobal(ptr.Length);
            Marshal.Copy(ptr, 0, ptr2, ptr.Length);
            EPCEnumStreamData dat = (EPCEnumStreamData)Marshal.PtrToStructure(ptr2, typeof(EPCEnumStreamData));
            Marshal.FreeHGlobal(ptr2);

            return dat;
        }
        #endregion

        /// <summary>
        /// True if the object is disposed.
        /// </summary>
        public bool Disposed
        {
            // Becomes true as the first step of Dispose, before any native cleanup runs.
            get { return this.mDisposed; }
        }

        Queue<byte[]> mMaskDataPool = new Queue<byte[]>();
        /// <summary>
        /// Queue with an initial capacity of 16; the capacity only presizes it and is not a limit.
        /// </summary>
        Queue<ModuleSetup> availableSetups = new Queue<ModuleSetup>(16);

        int[] baudrates = { 115200, 230400, 500000, 1000000, 1500000, 38400 };

        bool mProgramApp = true;

        /// <summary>
        /// Starts as INVALID_HANDLE_VALUE, so every guarded method throws until a constructor sets
        /// a real handle. Dispose returns it to INVALID_HANDLE_VALUE after freeing it.
        /// </summary>
        IntPtr hApi = INVALID_HANDLE_VALUE;

        TagStorage mTagStorage = new TagStorage();

        /// <summary>
        /// Set by VersionCheck: false only when the native DLL version parses as 1.5 or higher, and
        /// true otherwise, including when parsing fails.
        /// </summary>
        private bool oldNative = true;

        /// <summary>
        /// Constructs unmanaged API class.
        /// Never throws exception
        /// </summary>
        public NurApi()
        {
            Init();
        }

        /// <summary>
        /// Constructs unmanaged API class.
        /// Sets the control that receives notifications.
        /// Never throws exception
        /// </summary>
        public NurApi(Control notificationReceiver)
        {
            Init();
            SetNotificationReceiver(notificationReceiver);
        }

        /// <summary>
        /// Attaches to a handle created elsewhere instead of calling NurApiCreate. mDoNotDispose
        /// stops the finalizer from calling Dispose on it, but an explicit Dispose call still frees
        /// the handle, because only the finalizer checks that flag. The callback is registered on
        /// the attached handle after the version check.
        /// </summary>
        public NurApi(IntPtr clientHandle)
        {
            mInternalNotificationCallback = new NurApiDll.NurApiNotificationCallback(InternalNotificationCallback);
            mNotificationDelegate = new NotificationCallbackDelegate(SendNotificationEvent);
            GC.KeepAlive(mInternalNotificationCallback);
            GC.KeepAlive(mNotificationDelegate);

            mDoNotDispose = true;
            hApi = clientHandle; // attach to an existing API
            VersionCheck();
            NurApiDll.NurApiSetNotificationCallback(hApi, Marshal.GetFunctionPointerForDelegate(mInternalNotificationCallback));
        }

        /// <summary>
        /// Builds both delegates before registering anything, creates the native handle, and runs
        /// VersionCheck before the callback pointer is handed to the native side.
        /// </summary>
        void Init()
        {
            // This prevents .Net from garbage collecting the callbacks before NurApi.dll has finished using it.
            // KeepAlive is just a dummy function what prevents the CG to claim the delegates have never been used.
            // Another option is to call Dispose() before the delegate goes out of scope.

            mInternalNotificationCallback = new NurApiDll.NurApiNotificationCallback(InternalNotificationCallback);
            mNotificationDelegate = new NotificationCallbackDelegate(SendNotificationEvent);
            GC.KeepAlive(mInternalNotificationCallback);
            GC.KeepAlive(mNotificationDelegate);
            hApi = NurApiDll.NurApiCreate();
            VersionCheck();
            // Register the callback
            NurApiDll.NurApiSetNotificationCallback(hApi, Marshal.GetFunctionPointerForDelegate(mInternalNotificationCallback));
        }

        /// <summary>
        /// Combines the first two dot-separated fields of the DLL version as major*10+minor and
        /// stores ten times that. For example, "1.5.3" gives ver 15, oldNative false and natVersion
        /// 150; "1.4" gives 14, oldNative true and natVersion 140. A string without a dot throws
        /// inside the try, so oldNative stays true and natVersion keeps its earlier value.
        /// </summary>
        void VersionCheck()
        {
            // Get native dll version. Disable features that are not supported
            string s = GetFileVersion();
            string[] ss = s.Split('.');
            oldNative = true;
            try
            {
                int ver = Convert.ToInt32(ss[0]);
                ver *= 10;
                ver += Convert.ToInt32(ss[1]);
                if (ver < 15)
                    oldNative = true;
                else
                    oldNative = false;

                natVersion = ver * 10;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Destructs unmanaged API class.
        /// Never throws exception
        /// </summary>
        ~NurApi()
        {
            // Dispose throws if it is called twice, so this guard keeps the finalizer from raising
            // that exception. It also skips handles attached through the IntPtr constructor.
            if (!mDisposed && !mDoNotDispose)
            {
                Dispose();
            }
        }
        /// <summary>
        /// Destructs unmanaged API class.
        /// Disconnects if API is connected.
        /// Throws ObjectDisposedException if already disposed.
        /// </summary>
        public void Dispose()
        {
            if (mDisposed)
                throw new ObjectDisposedException("NurApi");

            // Set first, so a second Dispose call throws even if this one fails partway through.
            mDisposed = true;

            mNotificationReceiverDisposing = true;

            // Waits for any pending cross-thread notification invoke to finish before the receiver
            // is removed and the handle is freed.
            StopInvoke();

            // Send a message to the parent thread telling it to dispose us
            if (mNotificationReceiver != null)
            {
                SetNotificationReceiver(null);
            }

            // The callback is cleared before NurApiFree, so the native side no longer holds a
            // pointer to the delegate when the handle is destroyed.
            if (hApi != INVALID_HANDLE_VALUE)
            {
                // Disable notifications to avoid dangling pointers
                NurApiDll.NurApiSetNotificationCallback(hApi, IntPtr.Zero);

                // Destroy the API instance
                NurApiDll.NurApiFree(hApi);
                hApi = INVALID_HANDLE_VALUE;
            }

            // Stop memory being deleted if we reference it (above) after it is deleted below
            GC.ReRegisterForFinalize(mInternalNotificationCallback);
            GC.ReRegisterForFinalize(mNotificationDelegate);

            if (hUpdateTagStorageMem != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(hUpdateTagStorageMem);
                hUpdateTagStorageMemLen = 0;
            }
        }

        /// <summary>
        /// Returns the native value directly; the native call has no error code, so only the handle
        /// check can throw.
        /// </summary>
        public uint GetTimestamp()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            return NurApiDll.NurApiGetTimestamp(hApi);
        }

        /// <summary>
        /// Needs no handle, which is why VersionCheck can use it. The native call writes into a
        /// 16-character buffer, so any version text is limited by that capacity.
        /// </summary>
        public string GetFileVersion()
        {
            StringBuilder versionOut = new StringBuilder(16);
            NurApiDll.NurApiGetFileVersion(versionOut, versionOut.Capacity);
            return versionOut.ToString();
        }

        /// <summary>
        /// Polls every 10 ms and calls Application.DoEvents between checks, so a pending invoke
        /// that targets the current thread's message loop can still run and complete. Any exception
        /// while waiting is ignored.
        /// </summary>
        void StopInvoke()
        {
            try
            {
                if (mPendingInvoke != null)
                {
                    while (!mPendingInvoke.IsCompleted)
                    {
                        // Do some other stuff
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(10);
                    }
                }
            }
            catch
            {
            }
        }

        public void LoadSetupFile(string filename)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiLoadSetupFile(hApi, filename);
            if (err != 0)
                throw new NurApiException("NurApiLoadSetupFile", err);
        }

        public void SaveSetupFile(string filename)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            int err = NurApiDll.NurApiSaveSetupFile(hApi, filename);
            if (err != 0)
                throw new NurApiException("NurApiSaveSetupFile", err);
        }


        /// <summary>
        /// Requires natVersion 160 or higher, which means a native DLL version of 1.6 or above, and
        /// throws before the native call otherwise. The native side can write flags back into
        /// errFlags.
        /// </summary>
        public void LoadHoptable(string filename, ref uint errFlags)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            if (natVersion < 160)
                throw new NurApiException("Not supported by NurApi.dll.");

            int err = NurApiDll.NurApiLoadHoptable(hApi, filename, ref errFlags);
            if (err != 0)
                throw new NurApiException("LoadHoptable", err);
        }

        /// <summary>
        /// Has the same 160 version gate as LoadHoptable; comment and apply go straight to the
        /// native call.
        /// </summary>
        public void SaveHoptable(string filename, bool comment, bool apply)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            if (natVersion < 160)
                throw new NurApiException("Not supported by NurApi.dll.");

            int err = NurApiDll.NurApiSaveHoptable(hApi, filename, comment, apply);

            if (err != 0)
                throw new NurApiException("SaveHoptable", err);
        }

        /// <summary>
        /// The native call returns no status here, so an invalid handle is the only failure that is
        /// reported.
        /// </summary>
        public void SetLogLevel(int mask)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            NurApiDll.NurApiSetLogLevel(hApi, mask);
        }

        public int GetLogLevel()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            return NurApiDll.NurApiGetLogLevel(hApi);
        }

        /// <summary>
        /// The log setters and getters below follow the same rule: there is a handle check and then
        /// a native call with no error code.
        /// </summary>
        public void SetLogToFile(bool enable)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            NurApiDll.NurApiSetLogToFile(hApi, enable);
        }

        public bool GetLogToFile()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            return NurApiDll.NurApiGetLogToFile(hApi);
        }

        public void SetLogFilePath(string path)
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            NurApiDll.NurApiSetLogFilePath(hApi, path);
        }

        public string GetLogFilePath()
        {
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            return NurApiDll.NurApiGetLogFilePath(hApi);
        }

        /// <summary>
        /// Logs some data to the log. 
        /// 
        /// Level determines which debug mode have to be enabled in order to log the data:
        /// 
        /// NUR_LOG_APP = 0x0001,
        /// NUR_LOG_WARNING = 0x0002,
        /// NUR_LOG_ERROR = 0x0004,
        /// NUR_LOG_API = 0x0008,
        /// NUR_LOG_EXTMOD = 0x0010
        /// 
        /// </summary>
        /// <param name="level"></param>
        /// <param name="txt"></param>
        public void Log(int level, string txt)
        {
            // The level is passed unchanged to the native call, and txt is logged only when the
            // mask set with SetLogLevel enables that level.
            if (hApi == INVALID_HANDLE_VALUE)
                throw new NurApiException("API not created");

            NurApiDll.NurApiLog(hApi, level, txt);
        }

        /// <summary>
        /// Helper function, same as Log(NUR_LOG_APP, txt)
        /// </summary>
        /// <param name="txt"></param>
        public void VLog(string txt)
        {
            Log(0x0001, txt);
        }

        /// <summary>
        /// Helper function, same as Log(NUR_LOG_APP, txt)
        /// </summary>
        /// <param name="txt"></param>
        public void ELog(string txt)
        {
            Log(0x0001, txt);
        }

        /// <summary>
        /// Helper function, same as Log(NUR_LOG_ERROR, txt)
        /// </summary>
        /// <param name="txt"></param>
        public void ULog(string txt)
        {
            Log(0x0004, txt);
        }
        /// <summary>
        /// NUR event fired when module is connected.
        /// </summary> 
        public event EventHandler<NurEventArgs> ConnectedEvent
        {
            // Each add and remove accessor is Synchronized and locks on this instance, so handlers
            // attached from different threads do not overwrite each other's delegate combination.
            // The same pattern is used by every event below.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mDevConnectedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mDevConnectedHandler -= value; }
        }

        /// <summary>
        /// NUR event fired when module is disconnected (or connection is lost).
        /// </summary> 
        public event EventHandler<NurEventArgs> DisconnectedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mDevRemovedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mDevRemovedHandler -= value; }
        }

        /// <summary>
        /// Fired when boot streaming information is received. See BootEventArgs.
        /// </summary>
        public event EventHandler<BootEventArgs> BootEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mProgramProgressHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mProgramProgressHandler -= value; }
        }

        /// <summary>
        /// Fired when module log message is received.
        /// </summary>
        public event EventHandler<LogEventArgs> LogEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mLogMessageHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mLogMessageHandler -= value; }
        }

        /// <summary>
        /// Fired when programming has progress information.
        /// </summary>
        public event EventHandler<PrgEventArgs> PrgEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mPrgProgressHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mPrgProgressHandler -= value; }
        }

        /// <summary>
        /// Fired when new device has been connected.
        /// </summary>
        public event EventHandler<DevInfoEventArgs> DevInfoEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mDevInfoHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mDevInfoHandler -= value; }
        }

        /// <summary>
        /// Handlers are stored in mClientConnectedHandler; ClientDisconnectedEvent uses the same
        /// argument type but its own field.
        /// </summary>
        public event EventHandler<ClientInfoEventArgs> ClientConnectedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mClientConnectedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mClientConnectedHandler -= value; }
        }

        public event EventHandler<ClientInfoEventArgs> ClientDisconnectedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mClientDisconnectedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mClientDisconnectedHandler -= value; }
        }

        /// <summary>
        /// Backed by mPeriodicInventoryStateChangedHandler, not by a field named after the event.
        /// </summary>
        public event EventHandler<PeriodicInventoryEventArgs> PeriodicInventoryEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mPeriodicInventoryStateChangedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mPeriodicInventoryStateChangedHandler -= value; }
        }

        public event EventHandler<IOChangeEventArgs> IOChangeEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mIOChangedHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mIOChangedHandler -= value; }
        }

        public event EventHandler<TraceTagEventArgs> TraceTagEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mTraceTagHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mTraceTagHandler -= value; }
        }

        public event EventHandler<TriggerReadEventArgs> TriggerReadEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mTriggerReadHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mTriggerReadHandler -= value; }
        }

        /// <summary>
        /// InventoryStreamEvent and InventoryExEvent share an argument type but keep separate
        /// handler fields, so subscribing to one does not subscribe to the other.
        /// </summary>
        public event EventHandler<InventoryStreamEventArgs> InventoryStreamEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mInventoryStreamHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mInventoryStreamHandler -= value; }
        }

        // same args
        public event EventHandler<InventoryStreamEventArgs> InventoryExEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mInventoryExtendedStreamHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mInventoryExtendedStreamHandler -= value; }
        }

        /// <summary>
        /// The handlers are stored in mEASAlarmStreamHandler, which is named differently from the
        /// event.
        /// </summary>
        public event EventHandler<NXPAlarmStreamEventArgs> NXPAlarmStreamEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mEASAlarmStreamHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mEASAlarmStreamHandler -= value; }
        }

        public event EventHandler<EPCEnumStreamEventArgs> EPCEnumStreamEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mEPCEnumStreamHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mEPCEnumStreamHandler -= value; }
        }

        /// <summary>
        /// Handlers go into mUnknownNotificationHandler under the same synchronized accessor
        /// pattern as the other events.
        /// </summary>
        public event EventHandler<UnknownNotifyEventArgs> UnknownNotifyEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { mUnknownNotificationHandler += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { mUnknownNotificationHandler -= value; }
        }
    }
}
