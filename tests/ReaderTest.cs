/*
 * Because NURAPI_STUB is a process-wide environment variable, the assembly attribute below turns
 * off parallel tests so that one test's reader file can't replace another's. xUnit makes a new
 * test class instance for each test and disposes it afterwards, so the tracked instances and files
 * belong to exactly one test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NurApiDotNet.Tests
{
    /// <summary>
    /// Base of the tests: each test writes its own reader file for the stand-in in stubs/, points
    /// NURAPI_STUB at it, and the APIs and files it made are disposed afterwards.
    /// </summary>
    public abstract class ReaderTest : IDisposable
    {
        /// <summary>
        /// Two tag lines; Epc1 and Epc2 hold the same EPCs as bytes for comparison.
        /// </summary>
        public const string TwoTags = "tag 3000E2801160600002054C3B1B31 -52 0\ntag 3000E2801160600002054C3B1B32 -67 1\n";
        public static readonly byte[] Epc1 = NurApi.HexStringToBin("3000E2801160600002054C3B1B31");
        public static readonly byte[] Epc2 = NurApi.HexStringToBin("3000E2801160600002054C3B1B32");

        // Error codes of the stand-in.
        public const int ErrInvalidCommand = 1, ErrInvalidParameter = 5;
        public const int ErrTransport = 0x1001, ErrNotConnected = 0x1002, ErrFile = 0x1003, ErrInvalidHandle = 0x1005;

        /// <summary>
        /// Every NurApi passed to Track; Dispose skips those already disposed.
        /// </summary>
        readonly List<NurApi> apis = new List<NurApi>();
        readonly List<string> files = new List<string>();

        protected string TempFile(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            files.Add(file);
            return file;
        }

        protected void UseReader(string lines)
        {
            // This applies to every NurApi created afterwards until the variable is set again.
            Environment.SetEnvironmentVariable("NURAPI_STUB", TempFile(lines));
        }

        protected NurApi Track(NurApi api)
        {
            apis.Add(api);
            return api;
        }

        /// <summary>A NurApi connected to COM3 of a reader with these lines.</summary>
        protected NurApi Open(string lines = TwoTags)
        {
            // The com line makes port 3 connectable, and the caller's lines follow it.
            UseReader("com 3 Test reader\n" + lines);
            NurApi api = Track(new NurApi());
            api.ConnectSerialPort(3);
            return api;
        }

        protected static void WaitFor(Func<bool> done)
        {
            // Checks once, then up to 500 more times 10 ms apart (about 5 seconds), and fails if
            // the condition never holds.
            bool ok = done();
            for (int i = 0; i < 500 && !ok; i++)
            {
                Thread.Sleep(10);
                ok = done();
            }
            Assert.True(ok);
        }

        protected static int ErrorOf(Action call)
        {
            // Fails the test if no NurApiException is thrown; otherwise returns its error code.
            return Assert.Throws<NurApiException>(() => call()).error;
        }

        /// <summary>The native bytes of a structure.</summary>
        protected static byte[] Bytes<T>(T value)
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr p = Marshal.AllocHGlobal(size);
            // false, because the freshly allocated block holds no earlier structure to free.
            Marshal.StructureToPtr(value, p, false);
            byte[] bytes = new byte[size];
            Marshal.Copy(p, bytes, 0, size);
            Marshal.FreeHGlobal(p);
            return bytes;
        }

        public void Dispose()
        {
            foreach (NurApi api in apis)
                if (!api.Disposed)
                    api.Dispose();
            // Files come from TempFile, including those that tests pass to save calls.
            foreach (string file in files)
                File.Delete(file);
        }
    }
}
