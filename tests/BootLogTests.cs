/*
 * Tests boot-mode switching, firmware programming progress and logging on an opened reader. Each
 * test subscribes to an event and then makes the call that raises it. Programming runs in the
 * background, so those tests poll with WaitFor and lock the list the handler fills. Logging is
 * checked against both the event and the log file.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>Boot, firmware programming and logging.</summary>
    public class BootLogTests : ReaderTest
    {
        [Fact]
        public void BootModesAndRestart()
        {
            NurApi api = Open();
            List<string> boots = new List<string>();
            // Boot events are collected in order, so the last assertion checks both that there was
            // one event per mode change and their sequence.
            api.BootEvent += (s, e) => boots.Add(e.message);
            api.EnterBoot();
            Assert.Equal('B', api.GetMode());
            api.ModuleRestart();
            Assert.Equal('A', api.GetMode());
            Assert.Equal(new[] { "LOADER", "APP" }, boots);
        }

        [Fact]
        public void ProgrammingReportsEachPage()
        {
            NurApi api = Open();
            string image = TempFile(new string('x', 600));
            List<PrgProgressData> pages = new List<PrgProgressData>();
            api.PrgEvent += (s, e) => { lock (pages) pages.Add(e.data); };
            api.StartProgramApp(image);
            // The 600-byte image is expected to be reported as three pages, with one event per
            // page numbered from 1.
            WaitFor(() => pages.Count == 3);
            Assert.Equal(new[] { 1, 2, 3 }, pages.ConvertAll(p => p.currentPage));
            Assert.Equal(3, pages[2].totalPages);

            pages.Clear();
            // The previous run may still be finishing, and a start during a run throws, so the
            // start is retried until it is accepted.
            WaitFor(() => { try { api.StartProgramBootloader(image + ".missing"); return true; } catch (NurApiException) { return false; } });
            WaitFor(() => pages.Count == 1);
            // A missing image does not throw from the start call; the failure arrives through the
            // progress event as ErrFile.
            Assert.Equal(ErrFile, pages[0].error);
        }

        [Fact]
        public void ASecondStartWhileOneRunsIsRefused()
        {
            NurApi api = Open();
            string image = TempFile(new string('x', 300));
            ManualResetEventSlim inside = new ManualResetEventSlim(), release = new ManualResetEventSlim();
            // The handler holds the run inside its first progress event, so programming is still
            // active while the second starts are tried; release.Set lets it finish.
            api.PrgEvent += (s, e) => { inside.Set(); release.Wait(5000); };
            api.StartProgramApp(image);
            Assert.True(inside.Wait(5000));
            Assert.Equal("Already programming", Assert.Throws<NurApiException>(() => api.StartProgramBootloader(image)).Message);
            Assert.Equal("Already programming", Assert.Throws<NurApiException>(() => api.StartProgramApp(image)).Message);
            release.Set();
        }

        [Fact]
        public void LogMessagesReachTheEventAndTheFile()
        {
            NurApi api = Open();
            string file = TempFile("");
            List<string> messages = new List<string>();
            api.LogEvent += (s, e) => messages.Add(e.message);
            api.SetLogLevel(NurApi.LOG_USER);
            Assert.Equal(NurApi.LOG_USER, api.GetLogLevel());
            api.VLog("verbose");
            api.ULog("user");
            // This message carries two levels and is delivered because one of them, LOG_USER, is
            // enabled, while the verbose message was dropped.
            api.Log(NurApi.LOG_USER | NurApi.LOG_ERROR, "both");
            Assert.Equal(new[] { "user", "both" }, messages);

            api.SetLogLevel(NurApi.LOG_VERBOSE);
            api.ELog("error");
            api.SetLogFilePath(file);
            api.SetLogToFile(true);
            Assert.True(api.GetLogToFile());
            Assert.Equal(file, api.GetLogFilePath());
            api.VLog("to file");
            Assert.Equal(new[] { "user", "both", "error", "to file" }, messages);
            // Only the message logged after file logging was switched on reaches the file, though
            // the event received all four.
            Assert.Equal(new[] { "to file" }, File.ReadAllLines(file));
        }
    }
}
