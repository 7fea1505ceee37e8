/*
 * Declares the native reader library's entry points, which the NurApi wrapper calls through
 * P/Invoke. NurApiCreate yields the handle that nearly every other function takes first, and
 * NurApiFree releases it. Most functions return an int status, with 0 meaning success, while a few
 * return a BOOL or their value directly. Callbacks cross as raw IntPtr values, so the caller
 * converts a delegate of the matching type into a function pointer and must keep that delegate
 * referenced while native code may call it. Results come back through caller-owned StringBuilders,
 * arrays, ref structs or unmanaged buffers whose size the caller chooses.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace NurApiDotNet
{
    /// <summary>
    /// P/Invoke declarations of the native NurApi.dll (found by Mono as libNurApi.so).
    /// Native BOOL values are marshalled as 4-byte integers, strings as ANSI.
    /// </summary>
    internal static class NurApiDll
    {
        /// <summary>
        /// Every import below names this one library, so all of them resolve from one file, and
        /// changing the name retargets every entry at once.
        /// </summary>
        const string DLL = "NurApi.dll";

        /// <summary>Native notification callback: type, data and its length.</summary>
        public delegate void NurApiNotificationCallback(IntPtr hApi, uint timestamp, int type, IntPtr data, int dataLen);
        /// <summary>Called once per serial port found.</summary>
        public delegate int NurCOMEnumPortFunction(int port, string friendlyname, IntPtr arg);
        /// <summary>Called once per USB device found.</summary>
        public delegate int NurUSBEnumDeviceFunction(string devPath, string friendlyname, IntPtr arg);

        /// <summary>
        /// The handle returned here is the hApi of later calls. The wrapper marks an instance
        /// without one by INVALID_HANDLE_VALUE, which is -1.
        /// </summary>
        [DllImport(DLL)] public static extern IntPtr NurApiCreate();
        [DllImport(DLL)] public static extern int NurApiFree(IntPtr hApi);
        /// <summary>
        /// The pointer must come from a NurApiNotificationCallback delegate, which has the same
        /// signature as InternalNotificationCallback. That delegate must stay referenced until the
        /// callback is replaced or the handle freed, or the collector may reclaim it.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiSetNotificationCallback(IntPtr hApi, IntPtr callback);
        /// <summary>
        /// The native side writes into the StringBuilder's buffer, so its Capacity must be at least
        /// len characters.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiGetFileVersion(StringBuilder version, int len);
        [DllImport(DLL)] public static extern uint NurApiGetTimestamp(IntPtr hApi);

        /// <summary>
        /// bitPtr is passed by reference, so the native side can update it and a following call can
        /// continue from the position this one leaves.
        /// </summary>
        [DllImport(DLL)] public static extern bool NurApiAddDWBitsToBuffer(byte[] buf, ref int bitPtr, uint value, int numBits, int maxBits);
        [DllImport(DLL)] public static extern bool NurApiAddEBV32(byte[] buf, ref int bitPtr, uint ebv, int maxBits);

        /// <summary>
        /// The pointer must come from a delegate of the matching type, NurCOMEnumPortFunction or
        /// NurUSBEnumDeviceFunction, kept referenced at least until the call returns. arg is an
        /// opaque pointer that the delegate type also carries.
        /// </summary>
        [DllImport(DLL)] public static extern int NurCOMEnumeratePorts(IntPtr callback, IntPtr arg);
        [DllImport(DLL)] public static extern int NurUSBEnumerateDevices(IntPtr callback, IntPtr arg);
        [DllImport(DLL)] public static extern int NurApiConnectIntegratedReader(IntPtr hApi);
        /// <summary>
        /// comNumber is the bare port number as ComPort.port holds it, which Program prints after
        /// "COM", not a port name.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiConnectSerialPort(IntPtr hApi, int comNumber, int baudrate);
        [DllImport(DLL)] public static extern int NurApiConnectSocket(IntPtr hApi, string ip, int port);
        [DllImport(DLL)] public static extern int NurApiConnectUsb(IntPtr hApi, string devpath);
        [DllImport(DLL)] public static extern int NurApiConnect(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiDisconnect(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiIsConnected(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiSetUsbAutoConnect(IntPtr hApi, bool useAutoConnect);
        [DllImport(DLL)] public static extern bool NurApiGetUsbAutoConnect();

        [DllImport(DLL)] public static extern int NurApiPing(IntPtr hApi, StringBuilder resp);
        /// <summary>
        /// mode is a char here, which ANSI marshalling passes as one byte, while NurApiGetVersions
        /// reports its mode as a byte.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiGetMode(IntPtr hApi, ref char mode);
        [DllImport(DLL)] public static extern int NurApiGetVersions(IntPtr hApi, ref byte mode, StringBuilder primary, StringBuilder secondary);
        /// <summary>
        /// Pass Marshal.SizeOf of the struct type as size; that count includes the fixed-length
        /// ByValTStr and ByValArray fields.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiGetSystemInfo(IntPtr hApi, ref SystemInfo info, uint size);
        [DllImport(DLL)] public static extern int NurApiGetReaderInfo(IntPtr hApi, ref ReaderInfo info, uint size);
        /// <summary>
        /// No size is passed here, so the marshalled layout of NurDevCaps, including its reserved
        /// tail, alone fixes how many bytes the native side may write.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiGetDeviceCaps(IntPtr hApi, ref NurDevCaps caps);
        [DllImport(DLL)] public static extern int NurApiGetRegionInfo(IntPtr hApi, int regionId, ref RegionInfo info, uint size);

        /// <summary>
        /// flags choose which ModuleSetup fields take part, one SETUP_* bit per field. perAntPower
        /// and perAntOffset must be exactly MAX_ANTENNAS long, as GetSetup allocates them, or
        /// marshalling their ByValArray fields throws.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiGetModuleSetup(IntPtr hApi, uint flags, ref ModuleSetup setup, uint size);
        [DllImport(DLL)] public static extern int NurApiSetModuleSetup(IntPtr hApi, uint flags, ref ModuleSetup setup, uint size);
        [DllImport(DLL)] public static extern int NurApiStoreCurrentSetupEx(IntPtr hApi, byte flags);
        [DllImport(DLL)] public static extern int NurApiFactoryReset(IntPtr hApi, uint resetcode);
        [DllImport(DLL)] public static extern int NurApiGetBaudrate(IntPtr hApi, ref int setting, ref int realbaudrate);
        [DllImport(DLL)] public static extern int NurApiSetBaudrate(IntPtr hApi, int setting);
        [DllImport(DLL)] public static extern int NurApiGetTitle(IntPtr hApi, StringBuilder title);
        [DllImport(DLL)] public static extern int NurApiSetTitle(IntPtr hApi, StringBuilder title);
        [DllImport(DLL)] public static extern bool NurApiGetCommTimeout(IntPtr hApi, ref uint timeout);
        [DllImport(DLL)] public static extern int NurApiSetCommTimeout(IntPtr hApi, uint timeout);
        [DllImport(DLL)] public static extern int NurApiGetInventoryPeriod(IntPtr hApi, ref int level);
        [DllImport(DLL)] public static extern int NurApiSetInventoryPeriod(IntPtr hApi, int level, bool save);
        [DllImport(DLL)] public static extern int NurApiGetSensorConfig(IntPtr hApi, ref SensorConfig cfg, uint size);
        [DllImport(DLL)] public static extern int NurApiSetSensorConfig(IntPtr hApi, ref SensorConfig cfg, uint size);

        [DllImport(DLL)] public static extern int NurApiLoadSetupFile(IntPtr hApi, string filename);
        [DllImport(DLL)] public static extern int NurApiSaveSetupFile(IntPtr hApi, string filename);
        [DllImport(DLL)] public static extern int NurApiLoadHoptable(IntPtr hApi, string filename, ref uint errFlags);
        [DllImport(DLL)] public static extern int NurApiSaveHoptable(IntPtr hApi, string filename, bool comment, bool apply);

        /// <summary>
        /// ir is filled in place through ref, so the field order of the managed struct must match
        /// the native one field for field.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiSimpleInventory(IntPtr hApi, ref NurApi.InventoryResponse ir);
        [DllImport(DLL)] public static extern int NurApiInventory(IntPtr hApi, int rounds, int Q, int session, ref NurApi.InventoryResponse ir);
        /// <summary>
        /// sMaskBitLength counts bits while sMask is a byte array, so a 12-bit mask occupies 2
        /// bytes.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiInventorySelect32(IntPtr hApi, int rounds, int Q, int session, bool invertSelect,
            byte sBank, uint sAddress, int sMaskBitLength, byte[] sMask, ref NurApi.InventoryResponse ir);
        [DllImport(DLL)] public static extern int NurApiInventorySelectByEPC(IntPtr hApi, int rounds, int Q, int session, bool invertSelect,
            byte[] epcBuffer, uint epcLen, ref NurApi.InventoryResponse ir);

        /// <summary>
        /// tagsAdded comes back by reference. The tag records themselves are read afterwards with
        /// NurApiGetAllTagData or its Ex form.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiFetchTags(IntPtr hApi, bool includeMeta, ref int tagsAdded);
        [DllImport(DLL)] public static extern int NurApiGetTagCount(IntPtr hApi, ref int count);
        /// <summary>
        /// buffer is unmanaged memory the caller allocates for count records. The Ex form states
        /// the record stride in itemSize; for example, 10 TagDataEx records need 10 times
        /// Marshal.SizeOf(typeof(TagDataEx)) bytes.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiGetAllTagData(IntPtr hApi, IntPtr buffer, ref int count);
        [DllImport(DLL)] public static extern int NurApiGetAllTagDataEx(IntPtr hApi, IntPtr buffer, ref int count, uint itemSize);
        [DllImport(DLL)] public static extern int NurApiClearTags(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiLockTagStorage(IntPtr hApi, bool lockStorage);

        [DllImport(DLL)] public static extern int NurApiStartPeriodicInventory(IntPtr hApi, int rounds, int Q, int session);
        [DllImport(DLL)] public static extern int NurApiStopPeriodicInventory(IntPtr hApi, bool waitExit);
        [DllImport(DLL)] public static extern bool NurApiIsPeriodicInventoryRunning(IntPtr hApi);

        [DllImport(DLL)] public static extern int NurApiBuildCustomHoptable(IntPtr hApi, uint baseFreq, uint nChan, uint chSpace,
            uint chTime, uint pauseTime, uint lf, uint Tari, bool shuffle);
        /// <summary>
        /// freqArr must hold at least nChan frequencies, and CustomHoptable and CustomHoptableEx
        /// have room for MAX_CUSTOM_FREQS of them.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiSetCustomHoptable(IntPtr hApi, uint[] freqArr, uint nChan, uint chTime,
            uint pauseTime, uint lf, uint Tari);
        [DllImport(DLL)] public static extern int NurApiSetCustomHoptableEx(IntPtr hApi, uint[] freqArr, uint nChan, uint chTime,
            uint pauseTime, uint lf, uint Tari, int lbtThresh, uint maxTxLevel);
        [DllImport(DLL)] public static extern int NurApiGetCustomHoptable(IntPtr hApi, ref CustomHoptable hopTable);
        [DllImport(DLL)] public static extern int NurApiGetCustomHoptableEx(IntPtr hApi, ref CustomHoptableEx hopTable);
        [DllImport(DLL)] public static extern int NurApiScanChannels(IntPtr hApi, IntPtr channels, ref uint numChannels);
        [DllImport(DLL)] public static extern int NurApiGetReflectedPower(IntPtr hApi, ref ReflectedPowerInfo info);
        [DllImport(DLL)] public static extern int NurApiGetReflectedPowerFreq(IntPtr hApi, uint freq, ref ReflectedPowerInfo info);
        [DllImport(DLL)] public static extern int NurApiGetReflectedPowerValue(IntPtr hApi, uint freq, ref int value);
        [DllImport(DLL)] public static extern int NurApiContCarrier(IntPtr hApi, byte[] data, uint dataLen);
        [DllImport(DLL)] public static extern int NurApiStopContCarrier(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiSetExtCarrier(IntPtr hApi, bool on);
        /// <summary>
        /// An int[] is blittable, so the runtime pins it and native writes land directly in the
        /// managed array. Allocate it before the call.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiTuneAntenna(IntPtr hApi, int antenna, bool deepTune, bool saveResults, int[] results);
        [DllImport(DLL)] public static extern int NurApiRestoreTuning(IntPtr hApi, bool factoryReset);

        [DllImport(DLL)] public static extern int NurApiGetGPIOConfig(IntPtr hApi, ref GpioConfig config, uint size);
        [DllImport(DLL)] public static extern int NurApiSetGPIOConfig(IntPtr hApi, ref GpioConfig config, uint size);
        [DllImport(DLL)] public static extern int NurApiGetGPIOStatus(IntPtr hApi, int gpio, ref GpioStatus status, uint size);
        [DllImport(DLL)] public static extern int NurApiSetGPIOStatus(IntPtr hApi, int gpio, bool state);

        [DllImport(DLL)] public static extern int NurApiGetEthConfig(IntPtr hApi, ref EthConfig config, uint size);
        [DllImport(DLL)] public static extern int NurApiSetEthConfig(IntPtr hApi, ref EthConfig config, uint size);
        /// <summary>
        /// filterType picks the EthConfig field that the filter acts on, one of the
        /// BC_FILTER_TYPE_* values. filterSize and dataLength are the byte counts of the two
        /// arrays.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiSendBroadcast(IntPtr hApi, int cmd, int filterType, int filterOp,
            byte[] filterData, int filterSize, byte[] data, int dataLength);
        [DllImport(DLL)] public static extern int NurApiStartServer(IntPtr hApi, int port, int maxClients);
        [DllImport(DLL)] public static extern int NurApiStopServer(IntPtr hApi);

        /// <summary>
        /// outbuffer is a blittable byte array pinned for the call, so the reply lands in it
        /// directly. outbufferLen gives its capacity and bytesRet comes back through ref.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiCustomCmd(IntPtr hApi, byte cmd, byte[] inbuffer, uint inbufferLen,
            byte[] outbuffer, uint outbufferLen, ref uint bytesRet);
        [DllImport(DLL)] public static extern int NurApiBeep(IntPtr hApi, int frequency, int time, int duty);

        [DllImport(DLL)] public static extern int NurApiEnterBoot(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiModuleRestart(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiProgramAppFile(IntPtr hApi, string filename);
        [DllImport(DLL)] public static extern int NurApiProgramBootloaderFile(IntPtr hApi, string filename);

        [DllImport(DLL)] public static extern int NurApiSetLogLevel(IntPtr hApi, int mask);
        /// <summary>
        /// GetLogLevel, GetLogToFile and GetLogFilePath return their value directly rather than
        /// through a ref parameter, so their result is not a status to compare with 0.
        /// </summary>
        [DllImport(DLL)] public static extern int NurApiGetLogLevel(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiSetLogToFile(IntPtr hApi, bool enable);
        [DllImport(DLL)] public static extern bool NurApiGetLogToFile(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiSetLogFilePath(IntPtr hApi, string path);
        [DllImport(DLL)] public static extern string NurApiGetLogFilePath(IntPtr hApi);
        [DllImport(DLL)] public static extern int NurApiLog(IntPtr hApi, int level, string txt);
    }
}
