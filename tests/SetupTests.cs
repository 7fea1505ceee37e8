/*
 * Tests module setup: each setup property must change exactly its own ModuleSetup field, bad
 * arrays and baud rates are refused, a stored setup survives ModuleRestart while FactoryReset
 * clears it, and setup and hop table files round-trip. The Check helper compares whole setup
 * snapshots by reflection, so any field that changes by accident fails the test.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>Module setup, and setup and hop table files.</summary>
    public class SetupTests : ReaderTest
    {
        /// <summary>
        /// Takes a snapshot, runs the setter, takes another, and lists the public fields whose
        /// values differ; the list must be exactly the named field. StructuralEqualityComparer
        /// compares array fields such as perAntPower element by element, so arrays with equal
        /// contents count as unchanged. Last, the getter must return expected.
        /// </summary>
        static void Check(NurApi api, string field, Action set, Func<object> get, object expected)
        {
            ModuleSetup before = api.GetModuleSetup();
            set();
            ModuleSetup after = api.GetModuleSetup();
            string[] changed = typeof(ModuleSetup).GetFields()
                .Where(f => !StructuralComparisons.StructuralEqualityComparer.Equals(f.GetValue(before), f.GetValue(after)))
                .Select(f => f.Name).ToArray();
            Assert.Equal(new[] { field }, changed);
            Assert.Equal(expected, get());
        }

        [Fact]
        public void EachSetupPropertyChangesOnlyItsOwnField()
        {
            NurApi api = Open();
            RssiFilter filter = new RssiFilter { min = -80, max = -20 };
            Check(api, "inventorySession", () => api.InventorySession = 2, () => api.InventorySession, 2);
            Check(api, "inventoryRounds", () => api.InventoryRounds = 7, () => api.InventoryRounds, 7);
            Check(api, "antennaMask", () => api.AntennaMask = 3, () => api.AntennaMask, 3);
            Check(api, "scanSingleTriggerTimeout", () => api.ScanSingleTriggerTimeout = 700, () => api.ScanSingleTriggerTimeout, 700);
            Check(api, "inventoryTriggerTimeout", () => api.InventoryTriggerTimeout = 900, () => api.InventoryTriggerTimeout, 900);
            Check(api, "selectedAntenna", () => api.SelectedAntenna = 1, () => api.SelectedAntenna, 1);
            // A negative OpFlags value checks that the sign passes through unchanged.
            Check(api, "opFlags", () => api.OpFlags = -2, () => api.OpFlags, -2);
            Check(api, "inventoryTarget", () => api.InventoryTarget = NurApi.INVTARGET_AB, () => api.InventoryTarget, NurApi.INVTARGET_AB);
            Check(api, "inventoryEpcLength", () => api.InventoryEpcLength = 6, () => api.InventoryEpcLength, 6);
            // The same filter goes to three properties, and each must touch only its own field.
            Check(api, "readRssiFilter", () => api.ReadRssiFilter = filter, () => api.ReadRssiFilter, filter);
            Check(api, "writeRssiFilter", () => api.WriteRssiFilter = filter, () => api.WriteRssiFilter, filter);
            Check(api, "inventoryRssiFilter", () => api.InventoryRssiFilter = filter, () => api.InventoryRssiFilter, filter);
            Check(api, "readTO", () => api.ReadTimeout = 610, () => api.ReadTimeout, 610);
            Check(api, "writeTO", () => api.WriteTimeout = 620, () => api.WriteTimeout, 620);
            Check(api, "lockTO", () => api.LockTimeout = 630, () => api.LockTimeout, 630);
            Check(api, "killTO", () => api.KillTimeout = 640, () => api.KillTimeout, 640);
            Check(api, "periodSetup", () => api.PeriodSetup = NurApi.NUR_AUTOPER_50, () => api.PeriodSetup, NurApi.NUR_AUTOPER_50);
            Check(api, "perAntPower", () => api.AntennaPower = new[] { 100, 200, 300, 400 }, () => api.AntennaPower, new[] { 100, 200, 300, 400 });
            // PowerOffset 3 lands only in the first perAntOffset element, giving 3,0,0,0, and
            // reads back as 3.
            Check(api, "perAntOffset", () => api.PowerOffset = 3, () => api.GetModuleSetup().perAntOffset, new[] { 3, 0, 0, 0 });
            Assert.Equal(3, api.PowerOffset);
        }

        [Fact]
        public void SetupRulesRefuseBadInput()
        {
            NurApi api = Open();
            // Three antenna values are refused by the property with its own message.
            Assert.Equal("Invalid number antennas.", Assert.Throws<NurApiException>(() => api.AntennaPower = new[] { 1, 2, 3 }).Message);
            ModuleSetup setup = api.GetModuleSetup();
            // The same length rule is applied through SetModuleSetup, and each message names the
            // field concerned.
            setup.perAntPower = new int[3];
            Assert.Equal("Invalid setup.perAntPower field",
                Assert.Throws<NurApiException>(() => api.SetModuleSetup(NurApi.SETUP_PERANTPOWER, ref setup)).Message);
            setup.perAntOffset = new int[2];
            Assert.Equal("Invalid setup.perAntOffset field",
                Assert.Throws<NurApiException>(() => api.SetModuleSetup(NurApi.SETUP_PERANTOFFSET, ref setup)).Message);
            // RealBaudRate takes bits per second and refuses 9600; BaudRate takes a code, and 9 is
            // refused with ErrInvalidParameter.
            Assert.Equal("Invalid baudrate argument 9600", Assert.Throws<NurApiException>(() => api.RealBaudRate = 9600).Message);
            Assert.Equal(ErrInvalidParameter, ErrorOf(() => api.BaudRate = 9));
            // Only the code from GetSystemInfo is accepted; here it is that code plus one.
            Assert.Equal(ErrInvalidParameter, ErrorOf(() => api.FactoryReset(api.GetSystemInfo().factoryResetCode + 1)));
        }

        [Fact]
        public void BaudrateTitleTimeoutAndSensors()
        {
            NurApi api = Open();
            // BaudRate and RealBaudRate are two views of one setting: setting either shows up in
            // the other.
            api.BaudRate = NurApi.BR_500000;
            Assert.Equal(500000, api.RealBaudRate);
            api.RealBaudRate = 38400;
            Assert.Equal(NurApi.BR_38400, api.BaudRate);

            api.Title = "Dock door 4";
            Assert.Equal("Dock door 4", api.Title);
            api.CommTimeout = 4500;
            Assert.Equal(4500u, api.CommTimeout);

            SensorConfig cfg = new SensorConfig { lightAction = NurApi.GPIO_ACT_NOTIFY, tapAction = NurApi.GPIO_ACT_INVENTORY };
            api.SetSensorConfig(ref cfg);
            // The struct read back must equal the one set, field by field.
            Assert.Equal(cfg, api.GetSensorConfig());
        }

        [Fact]
        public void StoredSetupSurvivesARestartAndFactoryResetClearsIt()
        {
            NurApi api = Open();
            // Rounds 5 is stored. The later rounds and PeriodSetup changes are not stored, while
            // PeriodSetupSave sets the period to keep.
            api.InventoryRounds = 5;
            api.StoreCurrentSetup();
            api.PeriodSetupSave = NurApi.NUR_AUTOPER_33;
            api.InventoryRounds = 9;
            api.PeriodSetup = NurApi.NUR_AUTOPER_25;
            // After the restart, rounds come from the stored setup (5, not 9) and the period from
            // PeriodSetupSave (33, not 25).
            api.ModuleRestart();
            Assert.Equal(5, api.InventoryRounds);
            Assert.Equal(NurApi.NUR_AUTOPER_33, api.PeriodSetup);

            api.Title = "Gate";
            // FactoryReset with the right code sets rounds back to 0 and the title to empty.
            api.FactoryReset(api.GetSystemInfo().factoryResetCode);
            Assert.Equal(0, api.InventoryRounds);
            Assert.Equal("", api.Title);
        }

        [Fact]
        public void SetupFileIsWrittenAndReadBack()
        {
            NurApi api = Open();
            string file = TempFile("");
            api.KillTimeout = 777;
            api.SaveSetupFile(file);
            api.KillTimeout = 100;
            // Loading brings back 777 over the 100 set after saving.
            api.LoadSetupFile(file);
            Assert.Equal(777, api.KillTimeout);
            // A missing file gives ErrFile.
            Assert.Equal(ErrFile, ErrorOf(() => api.LoadSetupFile(file + ".missing")));
        }

        [Fact]
        public void HoptableFileIsWrittenAndReadBack()
        {
            NurApi api = Open();
            string file = TempFile("");
            uint errFlags = 0;
            // The channels are out of order to check that saving and loading keep their order.
            api.SetCustomHoptable(new uint[] { 866300, 865700, 867500 }, 3, 300, 10, 160000, 25);
            api.SaveHoptable(file, false, true);
            Assert.DoesNotContain("#", File.ReadAllText(file));
            api.SetCustomHoptable(new uint[] { 902750 }, 1, 400, 0, 256000, 25);
            // errFlags stays 0 for a valid file.
            api.LoadHoptable(file, ref errFlags);
            CustomHoptable table = api.GetCustomHoptable();
            Assert.Equal(0u, errFlags);
            Assert.Equal(new uint[] { 866300, 865700, 867500 }, table.freqs.Take((int)table.count));
            Assert.Equal(300u, table.chTime);

            // A zero channel time and frequency 5 make the load fail. errFlags gets one bit for
            // each bad entry, and the three-channel table loaded before stays in place.
            File.WriteAllText(file, "chtime 0\nfreq 5\napply 1\n");
            Assert.Equal(ErrInvalidParameter, ErrorOf(() => api.LoadHoptable(file, ref errFlags)));
            Assert.Equal(NurApi.HTERR_CHTIME | NurApi.HTERR_FREQ, errFlags);
            Assert.Equal(3u, api.GetCustomHoptable().count);
        }
    }
}
