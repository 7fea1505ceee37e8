/*
 * Tests hop tables, RF measurements and GPIO through round trips: set a value, read it back, and
 * check that a bad argument is refused with ErrInvalidParameter. The measurements depend on the
 * hop table set just before them, so those set calls must come first.
 */
using System.Linq;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>RF, hop tables and GPIO.</summary>
    public class RfTests : ReaderTest
    {
        [Fact]
        public void HoptablesAreBuiltSetAndReadBack()
        {
            NurApi api = Open();
            // Five channels 200 apart from 865000 give 865000 to 865800; only the first count
            // entries of freqs are meaningful.
            api.BuildCustomHoptable(865000, 5, 200, 400, 0, 256000, 25, false);
            CustomHoptable table = api.GetCustomHoptable();
            Assert.Equal(new uint[] { 865000, 865200, 865400, 865600, 865800 }, table.freqs.Take((int)table.count));
            // With the last argument true the channels are compared sorted, since they can come
            // back in another order.
            api.BuildCustomHoptable(865000, 5, 200, 400, 0, 256000, 25, true);
            table = api.GetCustomHoptable();
            Assert.Equal(new uint[] { 865000, 865200, 865400, 865600, 865800 }, table.freqs.Take((int)table.count).OrderBy(f => f));

            api.SetCustomHoptable(new uint[] { 902750, 903250 }, 2, 200, 5, 160000, 12);
            table = api.GetCustomHoptable();
            Assert.Equal(2u, table.count);
            Assert.Equal(160000u, table.lf);
            api.SetCustomHoptableEx(new uint[] { 920625 }, 1, 300, 0, 256000, 25, -70, 300);
            CustomHoptableEx ex = api.GetCustomHoptableEx();
            Assert.Equal(920625u, ex.freqs[0]);
            Assert.Equal(-70, ex.lbtThresh);
            Assert.Equal(300u, ex.maxTxLevel);
            // An empty table with count 0 is refused.
            Assert.Equal(ErrInvalidParameter, ErrorOf(() => api.SetCustomHoptable(new uint[0], 0, 200, 5, 160000, 12)));
        }

        [Fact]
        public void MeasurementsFollowTheHoptable()
        {
            NurApi api = Open();
            uint[] freqs = { 865700, 866300, 866900, 867500, 868100, 868700 };
            api.SetCustomHoptable(freqs, (uint)freqs.Length, 400, 0, 256000, 25);
            // Without an argument the scan covers every table channel in table order; with 2 it
            // covers the first two.
            ScanChannelInfo[] scan = api.ScanChannels();
            Assert.Equal(freqs, scan.Select(c => c.freq));
            Assert.Equal(new uint[] { 865700, 866300 }, api.ScanChannels(2).Select(c => c.freq));

            // Without a frequency, reflected power is measured on the first table channel, 865700.
            Assert.Equal(865700u, api.GetReflectedPower().freqKhz);
            Assert.Equal(867500u, api.GetReflectedPower(867500).freqKhz);
            // Compared to 6 decimal places.
            Assert.Equal(-65.7, api.GetReflectedPowerValue(865700), 6);

            api.ContCarrier(new byte[] { 1, 2, 3, 4 }, 4);
            api.StopContCarrier();
            api.SetExtendedCarrier(true);
            Assert.Equal(new[] { -310, -311, -312, -313, -314, -315 }, api.TuneAntenna(1, true, true));
            api.RestoreTuning(false);
            // Antenna 9 is refused, while antenna 1 above was accepted.
            Assert.Equal(ErrInvalidParameter, ErrorOf(() => api.TuneAntenna(9, false, false)));
        }

        [Fact]
        public void GpioConfigAndStatus()
        {
            NurApi api = Open();
            GpioEntry[] config = api.GetGPIOConfig();
            // The reader starts with five GPIO entries.
            Assert.Equal(5, config.Length);
            config[0].type = NurApi.GPIO_TYPE_INPUT;
            config[2].type = NurApi.GPIO_TYPE_OUTPUT;
            config[2].action = NurApi.GPIO_ACT_NOTIFY;
            config[2].edge = NurApi.GPIO_EDGE_RISING;
            api.SetGPIOConfig(config);
            // The whole modified array must read back equal, entry by entry.
            Assert.Equal(config, api.GetGPIOConfig());

            api.SetGPIOStatus(NurApi.GPIO3, true);
            Assert.Equal(1, api.GetGPIOStatus(NurApi.GPIO3).state);
            // GPIO index 6 is refused.
            Assert.Equal(ErrInvalidParameter, ErrorOf(() => api.GetGPIOStatus(6)));

            // The entry count follows what was set: two default entries make the next read return
            // two.
            api.SetGPIOConfig(new GpioEntry[2]);
            Assert.Equal(2, api.GetGPIOConfig().Length);
        }
    }
}
