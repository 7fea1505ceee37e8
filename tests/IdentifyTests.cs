/*
 * Tests what the module reports about itself from a reader spec that gives its serial, name,
 * firmware versions and capability words. It covers ping and version data, capabilities decoded
 * into booleans and names, and region information by id and for the current setup.
 */
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>Identify the module.</summary>
    public class IdentifyTests : ReaderTest
    {
        [Fact]
        public void ReportsWhatTheReaderIs()
        {
            // The firmware line holds the primary version and then the secondary one.
            NurApi api = Open("serial NS4711\nname Gate reader\nfirmware 5.12-A 4.2-B\n");
            Assert.Equal("NS4711", api.Ping());
            ModuleVersions ver = api.GetVersions();
            Assert.Equal('A', ver.mode);
            Assert.Equal("5.12-A", ver.primaryVersion);
            Assert.Equal("4.2-B", ver.secondaryVersion);
            Assert.Equal('A', api.GetMode());
            Assert.Contains("5.12-A", api.GetFWINFO());
            Assert.Equal("NS4711", api.GetSystemInfo().serialNumber);
            ReaderInfo info = api.GetReaderInfo();
            Assert.Equal("Gate reader", info.name);
            Assert.Equal("NS4711", info.serial);
        }

        [Fact]
        public void DeviceCapsTurnFlagBitsIntoBooleansAndCodesIntoNames()
        {
            // Every other bit set, so each flag differs from the bits beside it.
            NurApi api = Open("caps 000AAAAA 1 2\n");
            DeviceCapabilites caps = api.GetDeviceCaps();
            // With the alternating 0xA bit pattern, a flag read from the wrong bit usually flips
            // its expected value and so shows up as a mismatch.
            Assert.Equal(new[] { false, true, false, true, false, true, false, true, false, true },
                new[] { caps.fm0, caps.m2, caps.m4, caps.m8, caps.lf40k, caps.lf80k, caps.lf160k, caps.lf256k, caps.lf320k, caps.lf640k });
            Assert.Equal(new[] { false, true, false, false, true, false, true },
                new[] { caps.beep, caps.light, caps.tap, caps.scanChan, caps.invRead, caps.perAntPower, caps.perAntOffset });
            Assert.Equal("AS3992", caps.chipVersion);
            Assert.Equal("NUR05WL", caps.moduleType);
            Assert.Equal(4, caps.maxAnt);

            api = Open("caps 000FFFFF 9 7\n");
            caps = api.GetDeviceCaps();
            // Codes without a known name come back as text that carries the number, and no
            // exception is thrown.
            Assert.Equal("unknown chip code 9", caps.chipVersion);
            Assert.Equal("unknown module type 7", caps.moduleType);
        }

        [Fact]
        public void RegionInfoByIdAndCurrent()
        {
            NurApi api = Open();
            RegionInfo fcc = api.GetRegionInfo(NurApi.REGIONID_FCC);
            Assert.Equal(NurApi.REGIONID_FCC, fcc.regionId);
            Assert.Equal("FCC", fcc.name);
            // Without an id, GetRegionInfo describes the current region, which is EU before any
            // setup change.
            Assert.Equal(NurApi.REGIONID_EU, api.GetRegionInfo().regionId);

            ModuleSetup setup = new ModuleSetup();
            setup.regionId = NurApi.REGIONID_FCC;
            api.SetModuleSetup(NurApi.SETUP_REGION, ref setup);
            // Once the region is set to FCC, the current region's base frequency matches the FCC
            // entry read earlier.
            Assert.Equal(fcc.baseFrequency, api.GetRegionInfo().baseFrequency);
            Assert.Equal(ErrInvalidParameter, ErrorOf(() => api.GetRegionInfo(99)));
        }
    }
}
