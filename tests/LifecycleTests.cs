/*
 * Tests the NurApi lifecycle against reader files set up by the base class. It covers the three
 * constructors (plain, with a control as notification receiver, and wrapping a raw native handle),
 * what disposal does to an instance, and how the wrapper behaves when the reader file reports an
 * older native version. Each test writes its reader file before it creates any NurApi. Every
 * instance passed to Track or made by Open is disposed by the base class after the test.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>Create, attach, dispose, and the old-native paths.</summary>
    public class LifecycleTests : ReaderTest
    {
        /// <summary>
        /// Imported directly so that a raw handle can be made outside the wrapper and handed to the
        /// IntPtr constructor.
        /// </summary>
        [DllImport("NurApi.dll")]
        static extern IntPtr NurApiCreate();

        [Fact]
        public void CreateAttachAndDispose()
        {
            // The version line sets what GetFileVersion returns, and the com line makes port 3
            // connectable for the two instances below.
            UseReader("version 1.7.2\ncom 3 R\n");
            NurApi api = Track(new NurApi());
            Assert.Equal("1.7.2", api.GetFileVersion());
            // The timestamp must advance by at least 25 over a 30 ms sleep, which leaves 5 of
            // slack for timer granularity.
            uint t0 = api.GetTimestamp();
            Thread.Sleep(30);
            Assert.True(api.GetTimestamp() >= t0 + 25);

            Control control = new Control();
            // Reading Handle forces the window handle to exist before the control is given to the
            // constructor.
            Assert.NotEqual(IntPtr.Zero, control.Handle);
            NurApi withControl = Track(new NurApi(control));
            withControl.ConnectSerialPort(3);
            Assert.True(withControl.IsConnected());

            NurApi attached = Track(new NurApi(NurApiCreate()));
            attached.ConnectSerialPort(3);
            Assert.True(attached.IsConnected());

            // Disposing one instance leaves the others alone, so api is still live afterwards.
            attached.Dispose();
            Assert.True(attached.Disposed);
            Assert.False(api.Disposed);
        }

        [Fact]
        public void AfterDisposeEveryCallThrowsAndASecondDisposeIsRefused()
        {
            NurApi api = Open();
            api.Dispose();
            // Calls guarded by the wrapper fail with its own message rather than a native error
            // code.
            Assert.Equal("API not created", Assert.Throws<NurApiException>(() => api.Ping()).Message);
            Assert.Equal("API not created", Assert.Throws<NurApiException>(() => api.GetTimestamp()).Message);
            Assert.Equal("API not created", Assert.Throws<NurApiException>(() => api.FetchTags()).Message);
            // IsConnected reports false on a disposed instance instead of throwing.
            Assert.False(api.IsConnected());
            // Title has no wrapper check: the native library refuses the freed handle itself.
            Assert.Equal(ErrInvalidHandle, ErrorOf(() => api.Title = "Gate"));
            // Because a second Dispose throws, the base class checks Disposed before it disposes
            // tracked instances.
            Assert.Throws<ObjectDisposedException>(() => api.Dispose());
        }

        [Fact]
        public void OldNativeMasksAndRefusesWhatItLacks()
        {
            // With version 1.4.0, setting AntennaMask still works, but the read timeout reads back
            // as 0.
            NurApi api = Open("version 1.4.0\n");
            api.AntennaMask = 3;
            ModuleSetup setup = api.GetModuleSetup();
            Assert.Equal(3, setup.antennaMask);
            Assert.Equal(0, setup.readTO);

            // Setting a flag this version lacks is refused with the wrapper's own message.
            setup.readTO = 100;
            Assert.Equal("Unsupported setup flags",
                Assert.Throws<NurApiException>(() => api.SetModuleSetup(NurApi.SETUP_READTIMEOUT, ref setup)).Message);
            Assert.Throws<NurApiException>(() => api.GetModuleSetup(NurApi.SETUP_KILLTIMEOUT));
            Assert.Equal("Operation not supported", Assert.Throws<NurApiException>(() => api.GetVersions()).Message);
            Assert.Equal("Operation not supported", Assert.Throws<NurApiException>(() => api.GetDeviceCaps()).Message);
            Assert.Throws<NurApiException>(() => api.PeriodSetup = 1);
        }

        [Fact]
        public void NativeUnder16LacksTheHoptableExtensions()
        {
            // At 1.5.0 the setup timeouts exist, since readTO is non-zero, but the hop table file
            // calls and the extended table and carrier calls are refused, with different messages.
            NurApi api = Open("version 1.5.0\n");
            uint errFlags = 0;
            Assert.True(api.GetModuleSetup().readTO > 0);
            Assert.Equal("Not supported by NurApi.dll.", Assert.Throws<NurApiException>(() => api.LoadHoptable("x", ref errFlags)).Message);
            Assert.Throws<NurApiException>(() => api.SaveHoptable("x", false, false));
            Assert.Equal("Not supported", Assert.Throws<NurApiException>(() => api.GetCustomHoptableEx()).Message);
            Assert.Throws<NurApiException>(() => api.SetCustomHoptableEx(new uint[] { 865700 }, 1, 400, 0, 256000, 25, -70, 300));
            Assert.Throws<NurApiException>(() => api.SetExtendedCarrier(true));
        }
    }
}
