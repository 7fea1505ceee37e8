using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NurApiDotNet
{
    /// <summary>
    /// Error codes of the native API that the wrapper tests for.
    /// </summary>
    public static class NurApiErrors
    {
        /// <summary>Call succeeded.</summary>
        public const int NOERROR = 0;
        /// <summary>No tag was found; inventories and fetches treat it as success.</summary>
        public const int NOTAG = 32;
    }

    /// <summary>
    /// Thrown when a call fails, with the native error code where there is one.
    /// </summary>
    public class NurApiException : Exception
    {
        /// <summary>Native error code, or -1 when the wrapper itself refused the call.</summary>
        public readonly int error = -1;

        /// <summary>Failure detected by the wrapper.</summary>
        public NurApiException(string message) : base(message)
        {
        }

        /// <summary>Native function failed with an error code.</summary>
        public NurApiException(string function, int error)
            : base(function + " failed with error " + error)
        {
            this.error = error;
        }
    }

    public partial class NurApi
    {
        /// <summary>
        /// Handle value of a NurApi without a native instance.
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Native success code.
        /// </summary>
        const int ERROR_NONE = 0;

        static List<ComPort> comports = new List<ComPort>();
        static List<UsbDevice> usbdevices = new List<UsbDevice>();

        /// <summary>
        /// What an inventory reports.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct InventoryResponse
        {
            /// <summary>Tags found in this inventory.</summary>
            public int numTagsFound;
            /// <summary>Tags in the module memory.</summary>
            public int numTagsMem;
            /// <summary>Rounds done.</summary>
            public int roundsDone;
            /// <summary>Collisions seen.</summary>
            public int collisions;
            /// <summary>Q used.</summary>
            public int Q;
        }

        /// <summary>
        /// Takes a setup from the pool, or a new one with four-entry per-antenna arrays.
        /// </summary>
        ModuleSetup GetSetup()
        {
            lock (availableSetups)
            {
                if (availableSetups.Count > 0)
                    return availableSetups.Dequeue();
            }
            ModuleSetup setup = new ModuleSetup();
            setup.perAntPower = new int[MAX_ANTENNAS];
            setup.perAntOffset = new int[MAX_ANTENNAS];
            return setup;
        }

        /// <summary>
        /// Returns a setup to the pool, which keeps at most 16.
        /// </summary>
        void ReleaseSetup(ModuleSetup setup)
        {
            lock (availableSetups)
            {
                if (availableSetups.Count < 16)
                    availableSetups.Enqueue(setup);
            }
        }
    }

    /// <summary>A serial port found by EnumerateComPorts.</summary>
    public struct ComPort
    {
        /// <summary>Port number.</summary>
        public int port;
        /// <summary>Name of the device.</summary>
        public string friendlyName;
    }

    /// <summary>A USB device found by EnumerateUsbDevices.</summary>
    public struct UsbDevice
    {
        /// <summary>Device path.</summary>
        public string devPath;
        /// <summary>Name of the device.</summary>
        public string friendlyName;
    }

    /// <summary>Tag record of the old native API.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TagData
    {
        /// <summary>Milliseconds since the API was created, low 16 bits.</summary>
        public ushort timestamp;
        /// <summary>RSSI in dBm.</summary>
        public short rssi;
        /// <summary>Antenna the tag was seen on.</summary>
        public byte antennaId;
        /// <summary>EPC length in bytes.</summary>
        public byte epcLen;
        /// <summary>EPC.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_EPC_LENGTH)]
        public byte[] epc;
    }

    /// <summary>Tag record since native API 2.6.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TagDataEx
    {
        /// <summary>Milliseconds since the API was created.</summary>
        public uint timestamp;
        /// <summary>RSSI in dBm.</summary>
        public int rssi;
        /// <summary>Antenna the tag was seen on.</summary>
        public int antennaId;
        /// <summary>EPC length in bytes.</summary>
        public int epcLen;
        /// <summary>EPC.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_EPC_LENGTH_EX)]
        public byte[] epc;
    }

    /// <summary>
    /// A tag fetched from the module.
    /// </summary>
    public class Tag
    {
        /// <summary>The API that fetched the tag.</summary>
        public readonly NurApi api;
        /// <summary>EPC, of its own length.</summary>
        public readonly byte[] epc;
        /// <summary>RSSI in dBm.</summary>
        public readonly int rssi;
        /// <summary>Antenna the tag was seen on.</summary>
        public readonly int antennaId;
        /// <summary>Milliseconds since the API was created.</summary>
        public readonly uint timestamp;

        /// <summary>Tag from an old native record.</summary>
        public Tag(NurApi api, ref TagData td)
            : this(api, td.epc, td.epcLen, td.rssi, td.antennaId, td.timestamp)
        {
        }

        /// <summary>Tag from a record.</summary>
        public Tag(NurApi api, ref TagDataEx td)
            : this(api, td.epc, td.epcLen, td.rssi, td.antennaId, td.timestamp)
        {
        }

        Tag(NurApi api, byte[] epc, int epcLen, int rssi, int antennaId, uint timestamp)
        {
            this.api = api;
            this.epc = NurApi.ResizeArray(epc, epcLen);
            this.rssi = rssi;
            this.antennaId = antennaId;
            this.timestamp = timestamp;
        }
    }

    /// <summary>
    /// Tags fetched so far, each EPC once.
    /// </summary>
    public class TagStorage
    {
        List<Tag> mTags = new List<Tag>();
        Dictionary<string, Tag> mByEpc = new Dictionary<string, Tag>();

        /// <summary>Adds a tag; true only for an EPC not yet held.</summary>
        public bool AddTag(Tag tag)
        {
            string key = NurApi.BinToHexString(tag.epc);
            if (mByEpc.ContainsKey(key))
                return false;
            mByEpc.Add(key, tag);
            mTags.Add(tag);
            return true;
        }

        /// <summary>Removes all tags.</summary>
        public void Clear()
        {
            mTags.Clear();
            mByEpc.Clear();
        }

        /// <summary>Number of tags held.</summary>
        public int Count
        {
            get { return mTags.Count; }
        }

        /// <summary>Tag by its position.</summary>
        public Tag this[int index]
        {
            get { return mTags[index]; }
        }
    }

    /// <summary>RSSI window.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RssiFilter
    {
        /// <summary>Lowest RSSI accepted, 0 for none.</summary>
        public int min;
        /// <summary>Highest RSSI accepted, 0 for none.</summary>
        public int max;
    }

    /// <summary>
    /// Module setup: one field per SETUP_* flag, in flag order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ModuleSetup
    {
        /// <summary>SETUP_LINKFREQ.</summary>
        public int linkFreq;
        /// <summary>SETUP_RXDEC.</summary>
        public int rxDecoding;
        /// <summary>SETUP_TXLEVEL.</summary>
        public int txLevel;
        /// <summary>SETUP_TXMOD.</summary>
        public int txModulation;
        /// <summary>SETUP_REGION.</summary>
        public int regionId;
        /// <summary>SETUP_INVQ.</summary>
        public int inventoryQ;
        /// <summary>SETUP_INVSESSION.</summary>
        public int inventorySession;
        /// <summary>SETUP_INVROUNDS.</summary>
        public int inventoryRounds;
        /// <summary>SETUP_ANTMASK.</summary>
        public int antennaMask;
        /// <summary>SETUP_SCANSINGLETO.</summary>
        public int scanSingleTriggerTimeout;
        /// <summary>SETUP_INVENTORYTO.</summary>
        public int inventoryTriggerTimeout;
        /// <summary>SETUP_SELECTEDANTENNA.</summary>
        public int selectedAntenna;
        /// <summary>SETUP_OPFLAGS.</summary>
        public uint opFlags;
        /// <summary>SETUP_INVTARGET.</summary>
        public int inventoryTarget;
        /// <summary>SETUP_INVEPCLEN.</summary>
        public int inventoryEpcLength;
        /// <summary>SETUP_READRSSIFILTER.</summary>
        public RssiFilter readRssiFilter;
        /// <summary>SETUP_WRITERSSIFILTER.</summary>
        public RssiFilter writeRssiFilter;
        /// <summary>SETUP_INVRSSIFILTER.</summary>
        public RssiFilter inventoryRssiFilter;
        /// <summary>SETUP_READTIMEOUT.</summary>
        public int readTO;
        /// <summary>SETUP_WRITETIMEOUT.</summary>
        public int writeTO;
        /// <summary>SETUP_LOCKTIMEOUT.</summary>
        public int lockTO;
        /// <summary>SETUP_KILLTIMEOUT.</summary>
        public int killTO;
        /// <summary>SETUP_AUTOPERIOD.</summary>
        public int periodSetup;
        /// <summary>SETUP_PERANTPOWER.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_ANTENNAS)]
        public int[] perAntPower;
        /// <summary>SETUP_PERANTOFFSET.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_ANTENNAS)]
        public int[] perAntOffset;
    }

    /// <summary>Module mode and firmware versions.</summary>
    public struct ModuleVersions
    {
        /// <summary>'A' application, 'B' boot loader.</summary>
        public char mode;
        /// <summary>Application version.</summary>
        public string primaryVersion;
        /// <summary>Boot loader version.</summary>
        public string secondaryVersion;
    }

    /// <summary>Native device capabilities, SZ_NUR_DEVCAPS bytes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NurDevCaps
    {
        /// <summary>NUR_DC_* flags.</summary>
        public uint flagSet1;
        /// <summary>Maximum TX level in dBm.</summary>
        public int maxTxdBm;
        /// <summary>TX attenuation step in dB.</summary>
        public int txAttnStep;
        /// <summary>Maximum TX level in mW.</summary>
        public int maxTxmW;
        /// <summary>Number of TX levels.</summary>
        public int txSteps;
        /// <summary>Tag buffer size.</summary>
        public int szTagBuffer;
        /// <summary>Antennas of the current configuration.</summary>
        public int curCfgMaxAnt;
        /// <summary>GPIO pins of the current configuration.</summary>
        public int curCfgMaxGPIO;
        /// <summary>CHIPVER_*.</summary>
        public int chipVersion;
        /// <summary>MODULETYPE_*.</summary>
        public int moduleType;
        /// <summary>Module configuration flags.</summary>
        public int moduleConfigFlags;
        /// <summary>Reserved up to SZ_NUR_DEVCAPS.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        public int[] reserved;
    }

    /// <summary>Device capabilities as GetDeviceCaps reports them.</summary>
    public struct DeviceCapabilites
    {
        /// <summary>Supported RX decodings and link frequencies.</summary>
        public bool fm0, m2, m4, m8, lf40k, lf80k, lf160k, lf256k, lf320k, lf640k;
        /// <summary>Sensors, beeper and features.</summary>
        public bool light, tap, beep, scanChan, invRead, perAntPower, perAntOffset;
        /// <summary>Copied from NurDevCaps.</summary>
        public int maxTxdBm, txAttnStep, maxTxmW, txSteps, szTagBuffer, maxAnt, maxGPIO, moduleConfigFlags;
        /// <summary>Chip name.</summary>
        public string chipVersion;
        /// <summary>Module name.</summary>
        public string moduleType;
    }

    /// <summary>Light and tap sensor actions.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SensorConfig
    {
        /// <summary>Light sensor action, GPIO_ACT_*.</summary>
        public int lightAction;
        /// <summary>Tap sensor action, GPIO_ACT_*.</summary>
        public int tapAction;
    }

    /// <summary>Frequency region.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RegionInfo
    {
        /// <summary>REGIONID_*.</summary>
        public int regionId;
        /// <summary>Region name.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NurApi.MAX_REGION_NAME)]
        public string name;
        /// <summary>Lowest channel in kHz.</summary>
        public uint baseFrequency;
        /// <summary>Channel spacing in kHz.</summary>
        public uint channelSpacing;
        /// <summary>Number of channels.</summary>
        public uint channelCount;
    }

    /// <summary>Module serial and factory reset code.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemInfo
    {
        /// <summary>Serial number.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string serialNumber;
        /// <summary>Code FactoryReset wants.</summary>
        public uint factoryResetCode;
    }

    /// <summary>Reader identification.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ReaderInfo
    {
        /// <summary>Serial number.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string serial;
        /// <summary>Reader name.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string name;
        /// <summary>Firmware version.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string swVersion;
        /// <summary>GPIO pins, regions and antennas.</summary>
        public int numGpio, numRegions, numAntennas;
    }

    /// <summary>Network settings of a device, the fields the BC_FILTER_TYPE_* values filter on.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EthConfig
    {
        /// <summary>Device name (BC_FILTER_TYPE_NAME).</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string title;
        /// <summary>Configuration version (BC_FILTER_TYPE_VERSION).</summary>
        public int version;
        /// <summary>IP address (BC_FILTER_TYPE_IP), network byte order.</summary>
        public uint ip;
        /// <summary>Network mask.</summary>
        public uint mask;
        /// <summary>Gateway.</summary>
        public uint gw;
        /// <summary>0 DHCP, 1 static (BC_FILTER_TYPE_ADDRTYPE).</summary>
        public int addrType;
        /// <summary>Server port (BC_FILTER_TYPE_SERVERPORT).</summary>
        public int serverPort;
        /// <summary>Host mode (BC_FILTER_TYPE_MODE).</summary>
        public int hostMode;
        /// <summary>Module version (BC_FILTER_TYPE_NURVER).</summary>
        public int nurVer;
        /// <summary>Status (BC_FILTER_TYPE_STATUS).</summary>
        public int status;
        /// <summary>MAC address (BC_FILTER_TYPE_MAC).</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] mac;
    }

    /// <summary>Custom hop table.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CustomHoptable
    {
        /// <summary>Number of frequencies.</summary>
        public uint count;
        /// <summary>Time on a channel in ms.</summary>
        public uint chTime;
        /// <summary>Pause between channels in ms.</summary>
        public uint pauseTime;
        /// <summary>Link frequency.</summary>
        public uint lf;
        /// <summary>Tari.</summary>
        public uint Tari;
        /// <summary>Frequencies in kHz.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_CUSTOM_FREQS)]
        public uint[] freqs;
    }

    /// <summary>Custom hop table with LBT threshold and maximum TX level.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CustomHoptableEx
    {
        /// <summary>Number of frequencies.</summary>
        public uint count;
        /// <summary>Time on a channel in ms.</summary>
        public uint chTime;
        /// <summary>Pause between channels in ms.</summary>
        public uint pauseTime;
        /// <summary>Link frequency.</summary>
        public uint lf;
        /// <summary>Tari.</summary>
        public uint Tari;
        /// <summary>LBT threshold.</summary>
        public int lbtThresh;
        /// <summary>Maximum TX level.</summary>
        public uint maxTxLevel;
        /// <summary>Frequencies in kHz.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_CUSTOM_FREQS)]
        public uint[] freqs;
    }

    /// <summary>One GPIO pin's configuration.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GpioEntry
    {
        /// <summary>Nonzero when the pin is used.</summary>
        public int enabled;
        /// <summary>GPIO_TYPE_*.</summary>
        public int type;
        /// <summary>GPIO_EDGE_*.</summary>
        public int edge;
        /// <summary>GPIO_ACT_*.</summary>
        public int action;
    }

    /// <summary>GPIO configuration.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GpioConfig
    {
        /// <summary>Valid entries.</summary>
        public int count;
        /// <summary>Entries, MAX_GPIO.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_GPIO)]
        public GpioEntry[] entries;
    }

    /// <summary>One GPIO pin's state.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GpioStatus
    {
        /// <summary>Nonzero when the pin is used.</summary>
        public int enabled;
        /// <summary>GPIO_TYPE_*.</summary>
        public int type;
        /// <summary>Nonzero for level high.</summary>
        public int state;
    }

    /// <summary>Noise measured on a channel.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ScanChannelInfo
    {
        /// <summary>Frequency in kHz.</summary>
        public uint freq;
        /// <summary>RSSI in dBm.</summary>
        public int rssi;
        /// <summary>Raw I/Q value.</summary>
        public int rawiq;
    }

    /// <summary>Reflected power measurement.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ReflectedPowerInfo
    {
        /// <summary>I part.</summary>
        public int iPart;
        /// <summary>Q part.</summary>
        public int qPart;
        /// <summary>Divider.</summary>
        public int div;
        /// <summary>Frequency in kHz.</summary>
        public uint freqKhz;
    }
}
