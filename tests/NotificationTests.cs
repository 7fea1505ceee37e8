/*
 * Tests two things about notifications. Events are raised on the thread that owns the receiver
 * control, whether the control comes through the constructor or SetNotificationReceiver. Each
 * notification type decodes its payload into the matching event. The dispatch test calls the
 * private callback by reflection with payloads built from the public structs, and types without
 * their own event reach UnknownNotifyEvent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>Notifications on a UI thread, and the dispatch of every notification type.</summary>
    public class NotificationTests : ReaderTest
    {
        [Fact]
        public void EventsArriveOnTheReceiversThread()
        {
            UseReader("com 3 R\n");
            Form form = null;
            int uiThread = 0;
            ManualResetEventSlim shown = new ManualResetEventSlim();
            // The form runs its message loop on its own STA thread. Waiting for Shown makes sure
            // its handle exists and the loop is running before any event is marshalled to it.
            Thread ui = new Thread(() =>
            {
                form = new Form();
                uiThread = Thread.CurrentThread.ManagedThreadId;
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.Wait(10000));

            NurApi api = Track(new NurApi(form));
            int connectedOn = 0, logOn = 0;
            api.ConnectedEvent += (s, e) => connectedOn = Thread.CurrentThread.ManagedThreadId;
            api.ConnectSerialPort(3);
            NurApi other = Track(new NurApi());
            other.SetNotificationReceiver(form);
            other.LogEvent += (s, e) => logOn = Thread.CurrentThread.ManagedThreadId;
            other.SetLogLevel(NurApi.LOG_ALL);
            other.ULog("hello");
            // Both handlers run on the UI thread, so the test polls until each has recorded a
            // thread id.
            WaitFor(() => connectedOn != 0 && logOn != 0);
            Assert.Equal(uiThread, connectedOn);
            Assert.Equal(uiThread, logOn);

            api.Dispose();
            other.Dispose();
            // Close must run on the UI thread through Invoke; Application.Run then returns and the
            // thread can be joined.
            form.Invoke(new Action(form.Close));
            Assert.True(ui.Join(10000));
        }

        /// <summary>
        /// Copies the payload to unmanaged memory and passes it, with its length, to the private
        /// callback. The first argument is a zero handle, and 77 is the timestamp the IO change
        /// event reports. The memory is freed only after Invoke returns, so the asserted values
        /// show the handlers read the payload during the call.
        /// </summary>
        static void Notify(NurApi api, int type, byte[] data)
        {
            IntPtr p = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, p, data.Length);
            typeof(NurApi).GetMethod("InternalNotificationCallback", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(api, new object[] { IntPtr.Zero, 77u, type, p, data.Length });
            Marshal.FreeHGlobal(p);
        }

        [Fact]
        public void StreamAndUnknownNotificationsReachTheirHandlers()
        {
            // An empty reader file leaves only the connection line that Open adds.
            NurApi api = Open("");
            List<string> got = new List<string>();
            api.IOChangeEvent += (s, e) => got.Add("io " + e.data.source + " " + e.timestamp);
            api.TraceTagEvent += (s, e) => got.Add("trace " + e.data.rssi + " " + e.data.epc[1]);
            api.TriggerReadEvent += (s, e) => got.Add("trigger " + e.data.antennaId);
            api.InventoryStreamEvent += (s, e) => got.Add("stream " + e.data.roundsDone);
            api.InventoryExEvent += (s, e) => got.Add("ex " + e.data.Q);
            api.NXPAlarmStreamEvent += (s, e) => got.Add("eas " + e.data.armed);
            api.EPCEnumStreamEvent += (s, e) => got.Add("enum " + e.data.tid[0]);
            api.UnknownNotifyEvent += (s, e) => got.Add("unknown " + e.type + " " + e.data.Length);

            // Each payload is the native layout of its struct, made by Bytes.
            Notify(api, NurApi.NOTIFICATION_IOCHANGE, Bytes(new IOChangeData { source = 2, dir = 1 }));
            Notify(api, NurApi.NOTIFICATION_TRACETAG, Bytes(new TraceTagData { rssi = -44, epc = new byte[] { 0x30, 0x42 } }));
            Notify(api, NurApi.NOTIFICATION_TRIGGERREAD, Bytes(new TriggerReadData { antennaId = 3, epc = new byte[0] }));
            Notify(api, NurApi.NOTIFICATION_INVENTORYSTREAM, Bytes(new InventoryStreamData { roundsDone = 4 }));
            Notify(api, NurApi.NOTIFICATION_INVENTORYEX, Bytes(new InventoryStreamData { Q = 6 }));
            Notify(api, NurApi.NOTIFICATION_EASALARM, Bytes(new NXPAlarmStreamData { armed = 1 }));
            Notify(api, NurApi.NOTIFICATION_EPCENUM, Bytes(new EPCEnumStreamData { tid = new byte[] { 0xE2 }, epc = new byte[0] }));
            // The hop event goes to UnknownNotifyEvent as type 10 with 3 bytes, and so does the
            // unrecognised type 99 with an empty payload.
            Notify(api, NurApi.NOTIFICATION_HOPEVENT, new byte[] { 1, 2, 3 });
            Notify(api, 99, new byte[0]);

            // Expected in send order: epc[1] 0x42 prints as 66, tid[0] 0xE2 as 226, and 77 is the
            // timestamp Notify passes.
            Assert.Equal(new[] { "io 2 77", "trace -44 66", "trigger 3", "stream 4", "ex 6", "eas 1", "enum 226", "unknown 10 3", "unknown 99 0" }, got);
        }
    }
}
