using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NurApiDotNet
{
    public partial class NurApi
    {
        /// <summary>
        /// Dispatches one copied notification to its event.
        /// </summary>
        delegate void NotificationCallbackDelegate(uint timestamp, int type, byte[] data);

        /// <summary>
        /// Sets the control on whose thread the events are raised; null raises them on the
        /// thread that the native library notifies from.
        /// </summary>
        public void SetNotificationReceiver(Control receiver)
        {
            mNotificationReceiver = receiver;
        }

        /// <summary>
        /// Native callback. The data is only valid during the call, so it is copied before it is
        /// handed on.
        /// </summary>
        void InternalNotificationCallback(IntPtr handle, uint timestamp, int type, IntPtr data, int dataLen)
        {
            byte[] buf = new byte[dataLen];
            if (dataLen > 0)
                Marshal.Copy(data, buf, 0, dataLen);

            Control receiver = mNotificationReceiver;
            if (receiver != null && !mNotificationReceiverDisposing)
                mPendingInvoke = receiver.BeginInvoke(mNotificationDelegate, new object[] { timestamp, type, buf });
            else
                mNotificationDelegate(timestamp, type, buf);
        }

        void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
                handler(this, args);
        }

        static string DataToString(byte[] data)
        {
            int len = Array.IndexOf(data, (byte)0);
            return Encoding.UTF8.GetString(data, 0, len < 0 ? data.Length : len);
        }

        /// <summary>
        /// Turns a notification into its event; a type with no event raises UnknownNotifyEvent.
        /// </summary>
        void SendNotificationEvent(uint timestamp, int type, byte[] data)
        {
            switch (type)
            {
                case NOTIFICATION_LOG:
                    Raise(mLogMessageHandler, new LogEventArgs(timestamp, DataToString(data)));
                    break;
                case NOTIFICATION_PERIODIC_INVENTORY:
                    Raise(mPeriodicInventoryStateChangedHandler, new PeriodicInventoryEventArgs(timestamp, ArrayToInvData(data)));
                    break;
                case NOTIFICATION_PRGPRGRESS:
                    Raise(mPrgProgressHandler, new PrgEventArgs(timestamp, ArrayToPrgProgressData(data)));
                    break;
                case NOTIFICATION_TRDISCONNECTED:
                    Raise(mDevRemovedHandler, new NurEventArgs(timestamp));
                    break;
                case NOTIFICATION_MODULEBOOT:
                    Raise(mProgramProgressHandler, new BootEventArgs(timestamp, DataToString(data)));
                    break;
                case NOTIFICATION_TRCONNECTED:
                    Raise(mDevConnectedHandler, new NurEventArgs(timestamp));
                    break;
                case NOTIFICATION_TRACETAG:
                    Raise(mTraceTagHandler, new TraceTagEventArgs(timestamp, ArrayToTraceTagData(data)));
                    break;
                case NOTIFICATION_IOCHANGE:
                    Raise(mIOChangedHandler, new IOChangeEventArgs(timestamp, ArrayToIOChangeData(data)));
                    break;
                case NOTIFICATION_TRIGGERREAD:
                    Raise(mTriggerReadHandler, new TriggerReadEventArgs(timestamp, ArrayToTriggerReadData(data)));
                    break;
                case NOTIFICATION_INVENTORYSTREAM:
                    Raise(mInventoryStreamHandler, new InventoryStreamEventArgs(timestamp, ArrayToInventoryStreamData(data)));
                    break;
                case NOTIFICATION_INVENTORYEX:
                    Raise(mInventoryExtendedStreamHandler, new InventoryStreamEventArgs(timestamp, ArrayToInventoryStreamData(data)));
                    break;
                case NOTIFICATION_DEVSEARCH:
                    Raise(mDevInfoHandler, new DevInfoEventArgs(timestamp, ArrayToInfoData(data)));
                    break;
                case NOTIFICATION_CLIENTCONNECTED:
                    Raise(mClientConnectedHandler, new ClientInfoEventArgs(timestamp, ArrayToClientInfoData(data)));
                    break;
                case NOTIFICATION_CLIENTDISCONNECTED:
                    Raise(mClientDisconnectedHandler, new ClientInfoEventArgs(timestamp, ArrayToClientInfoData(data)));
                    break;
                case NOTIFICATION_EASALARM:
                    Raise(mEASAlarmStreamHandler, new NXPAlarmStreamEventArgs(timestamp, ArrayToNXPAlarmStreamData(data)));
                    break;
                case NOTIFICATION_EPCENUM:
                    Raise(mEPCEnumStreamHandler, new EPCEnumStreamEventArgs(timestamp, ArrayToEPCEnumStreamData(data)));
                    break;
                default:
                    Raise(mUnknownNotificationHandler, new UnknownNotifyEventArgs(timestamp, type, data));
                    break;
            }
        }
    }

    /// <summary>Device found by a broadcast.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DevInfoData
    {
        /// <summary>Serial number.</summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string serial;
        /// <summary>Network settings.</summary>
        public EthConfig eth;
    }

    /// <summary>Client of the server.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ClientInfoData
    {
        /// <summary>Client number.</summary>
        public int handle;
        /// <summary>IP address, network byte order.</summary>
        public uint ip;
        /// <summary>Client port.</summary>
        public int port;
    }

    /// <summary>State of the periodic inventory after a round.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PeriodicInventoryData
    {
        /// <summary>Nonzero when the inventory stopped.</summary>
        public int stopped;
        /// <summary>Error of the round.</summary>
        public int error;
        /// <summary>Rounds done so far.</summary>
        public int roundsDone;
        /// <summary>Tags found in the round.</summary>
        public int tagsFound;
    }

    /// <summary>Programming progress.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PrgProgressData
    {
        /// <summary>Error, 0 while all is well.</summary>
        public int error;
        /// <summary>Page written.</summary>
        public int currentPage;
        /// <summary>Pages in all.</summary>
        public int totalPages;
    }

    /// <summary>Traced tag.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TraceTagData
    {
        /// <summary>RSSI in dBm.</summary>
        public int rssi;
        /// <summary>Antenna.</summary>
        public int antennaId;
        /// <summary>EPC length in bytes.</summary>
        public int epcLen;
        /// <summary>EPC.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_EPC_LENGTH)]
        public byte[] epc;
    }

    /// <summary>GPIO or sensor change.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct IOChangeData
    {
        /// <summary>Nonzero for a sensor, zero for a GPIO.</summary>
        public int sensor;
        /// <summary>GPIO or sensor number.</summary>
        public int source;
        /// <summary>Edge: 1 rising, 0 falling.</summary>
        public int dir;
    }

    /// <summary>Tag read by a trigger.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TriggerReadData
    {
        /// <summary>Nonzero for a sensor, zero for a GPIO.</summary>
        public int sensor;
        /// <summary>GPIO or sensor number.</summary>
        public int source;
        /// <summary>Antenna.</summary>
        public int antennaId;
        /// <summary>RSSI in dBm.</summary>
        public int rssi;
        /// <summary>EPC length in bytes.</summary>
        public int epcLen;
        /// <summary>EPC.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_EPC_LENGTH)]
        public byte[] epc;
    }

    /// <summary>State of an inventory stream.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InventoryStreamData
    {
        /// <summary>Nonzero when the stream stopped.</summary>
        public int stopped;
        /// <summary>Rounds done.</summary>
        public int roundsDone;
        /// <summary>Collisions seen.</summary>
        public int collisions;
        /// <summary>Q used.</summary>
        public int Q;
    }

    /// <summary>State of an EAS alarm stream.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NXPAlarmStreamData
    {
        /// <summary>Nonzero when the stream stopped.</summary>
        public int stopped;
        /// <summary>Nonzero when an alarm was seen.</summary>
        public int armed;
    }

    /// <summary>EPC written from a tag's TID.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EPCEnumStreamData
    {
        /// <summary>TID length in bytes.</summary>
        public int tidLen;
        /// <summary>TID.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_EE_TIDLEN)]
        public byte[] tid;
        /// <summary>EPC length in bytes.</summary>
        public int epcLen;
        /// <summary>EPC.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NurApi.MAX_EE_EPCLEN)]
        public byte[] epc;
    }

    /// <summary>Notification with its timestamp.</summary>
    public class NurEventArgs : EventArgs
    {
        /// <summary>Milliseconds since the API was created.</summary>
        public readonly uint timestamp;
        /// <summary>Event at the given time.</summary>
        public NurEventArgs(uint timestamp) { this.timestamp = timestamp; }
    }

    /// <summary>Module booted, with the mode it booted to.</summary>
    public class BootEventArgs : NurEventArgs
    {
        /// <summary>Boot message.</summary>
        public readonly string message;
        /// <summary>Event with its message.</summary>
        public BootEventArgs(uint timestamp, string message) : base(timestamp) { this.message = message; }
    }

    /// <summary>Log message.</summary>
    public class LogEventArgs : NurEventArgs
    {
        /// <summary>Message text.</summary>
        public readonly string message;
        /// <summary>Event with its message.</summary>
        public LogEventArgs(uint timestamp, string message) : base(timestamp) { this.message = message; }
    }

    /// <summary>Programming progress.</summary>
    public class PrgEventArgs : NurEventArgs
    {
        /// <summary>Progress.</summary>
        public readonly PrgProgressData data;
        /// <summary>Event with its data.</summary>
        public PrgEventArgs(uint timestamp, PrgProgressData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>Device found.</summary>
    public class DevInfoEventArgs : NurEventArgs
    {
        /// <summary>Device.</summary>
        public readonly DevInfoData data;
        /// <summary>Event with its data.</summary>
        public DevInfoEventArgs(uint timestamp, DevInfoData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>Server client came or went.</summary>
    public class ClientInfoEventArgs : NurEventArgs
    {
        /// <summary>Client.</summary>
        public readonly ClientInfoData data;
        /// <summary>Event with its data.</summary>
        public ClientInfoEventArgs(uint timestamp, ClientInfoData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>Periodic inventory round done.</summary>
    public class PeriodicInventoryEventArgs : NurEventArgs
    {
        /// <summary>Round state.</summary>
        public readonly PeriodicInventoryData data;
        /// <summary>Event with its data.</summary>
        public PeriodicInventoryEventArgs(uint timestamp, PeriodicInventoryData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>GPIO or sensor change.</summary>
    public class IOChangeEventArgs : NurEventArgs
    {
        /// <summary>Change.</summary>
        public readonly IOChangeData data;
        /// <summary>Event with its data.</summary>
        public IOChangeEventArgs(uint timestamp, IOChangeData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>Traced tag.</summary>
    public class TraceTagEventArgs : NurEventArgs
    {
        /// <summary>Tag.</summary>
        public readonly TraceTagData data;
        /// <summary>Event with its data.</summary>
        public TraceTagEventArgs(uint timestamp, TraceTagData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>Tag read by a trigger.</summary>
    public class TriggerReadEventArgs : NurEventArgs
    {
        /// <summary>Tag.</summary>
        public readonly TriggerReadData data;
        /// <summary>Event with its data.</summary>
        public TriggerReadEventArgs(uint timestamp, TriggerReadData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>Inventory stream state.</summary>
    public class InventoryStreamEventArgs : NurEventArgs
    {
        /// <summary>Stream state.</summary>
        public readonly InventoryStreamData data;
        /// <summary>Event with its data.</summary>
        public InventoryStreamEventArgs(uint timestamp, InventoryStreamData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>EAS alarm stream state.</summary>
    public class NXPAlarmStreamEventArgs : NurEventArgs
    {
        /// <summary>Stream state.</summary>
        public readonly NXPAlarmStreamData data;
        /// <summary>Event with its data.</summary>
        public NXPAlarmStreamEventArgs(uint timestamp, NXPAlarmStreamData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>EPC enumeration.</summary>
    public class EPCEnumStreamEventArgs : NurEventArgs
    {
        /// <summary>Enumerated tag.</summary>
        public readonly EPCEnumStreamData data;
        /// <summary>Event with its data.</summary>
        public EPCEnumStreamEventArgs(uint timestamp, EPCEnumStreamData data) : base(timestamp) { this.data = data; }
    }

    /// <summary>Notification of a type that has no event of its own.</summary>
    public class UnknownNotifyEventArgs : NurEventArgs
    {
        /// <summary>NOTIFICATION_* type.</summary>
        public readonly int type;
        /// <summary>Raw data.</summary>
        public readonly byte[] data;
        /// <summary>Event with its type and data.</summary>
        public UnknownNotifyEventArgs(uint timestamp, int type, byte[] data) : base(timestamp)
        {
            this.type = type;
            this.data = data;
        }
    }
}
