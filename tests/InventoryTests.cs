/*
 * Runs inventories against the default two-tag reader. It checks counts per call and per antenna
 * mask, select masks and their inversion, and that an empty field succeeds while a lost connection
 * throws. It also checks how fetched records fill the shared TagStorage. Later tests cover a
 * larger tag set, the older record layout of version 1.4.0, and periodic inventory driven by its
 * event.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>Single inventories, tag storage, periodic inventory.</summary>
    public class InventoryTests : ReaderTest
    {
        [Fact]
        public void InventoriesFindTheTagsInTheField()
        {
            NurApi api = Open();
            NurApi.InventoryResponse ir = api.SimpleInventory();
            Assert.Equal(2, ir.numTagsFound);
            Assert.Equal(2, ir.numTagsMem);
            Assert.Equal(2, api.Inventory().numTagsFound);
            ir = api.Inventory(3, 5, NurApi.SESSION_S1);
            Assert.Equal(2, ir.numTagsFound);
            // The Q passed as the middle argument is echoed in the response.
            Assert.Equal(5, ir.Q);

            api.AntennaMask = NurApi.ANTENNAMASK_1;
            // With only the first antenna in the mask, just one of the two tags is found.
            Assert.Equal(1, api.Inventory().numTagsFound);
        }

        [Fact]
        public void SelectInventoriesMatchTheMask()
        {
            NurApi api = Open();
            // The EPC starts at bit 32 of the EPC bank; 12 bits of 0x3000 match both tags.
            Assert.Equal(2, api.InventorySelect(0, 0, 0, false, NurApi.BANK_EPC, 32, 12, new byte[] { 0x30, 0x00 }).numTagsFound);
            Assert.Equal(1, api.InventorySelect(0, 0, 0, false, NurApi.BANK_EPC, 32, Epc2.Length * 8, Epc2).numTagsFound);
            Assert.Equal(0, api.InventorySelect(0, 0, 0, false, NurApi.BANK_TID, 0, 8, new byte[] { 0xE2 }).numTagsFound);

            // Clearing the ID buffer makes the fetch below return only what this select found.
            api.ClearIdBuffer();
            Assert.Equal(1, api.InventorySelectByEPC(0, 0, 0, false, Epc1).numTagsFound);
            Assert.Equal(Epc1, api.FetchTags()[0].epc);
            api.ClearTags();
            // The true flag inverts the selection, so only the tag whose EPC differs from Epc1 is
            // found.
            Assert.Equal(1, api.InventorySelectByEPC(0, 0, 0, true, Epc1).numTagsFound);
            TagStorage tags = api.FetchTags();
            Assert.Equal(Epc2, Assert.Single(Enumerable.Range(0, tags.Count).Select(i => tags[i].epc)));
        }

        [Fact]
        public void NoTagIsSuccessButOtherErrorsThrow()
        {
            NurApi api = Open("");
            // An empty field gives zero tags instead of an error; the same calls throw
            // ErrNotConnected only after Disconnect.
            Assert.Equal(0, api.SimpleInventory().numTagsFound);
            Assert.Equal(0, api.Inventory(1, 0, 0).numTagsFound);
            Assert.Equal(0, api.InventorySelectByEPC(0, 0, 0, false, Epc1).numTagsFound);
            Assert.Equal(0, api.FetchTags().Count);
            api.Disconnect();
            Assert.Equal(ErrNotConnected, ErrorOf(() => api.SimpleInventory()));
            Assert.Equal(ErrNotConnected, ErrorOf(() => api.Inventory(0, 0, 0)));
            Assert.Equal(ErrNotConnected, ErrorOf(() => api.InventorySelect(0, 0, 0, false, 1, 32, 8, new byte[] { 0x30 })));
            Assert.Equal(ErrNotConnected, ErrorOf(() => api.FetchTags()));
        }

        [Fact]
        public void FetchedTagsCarryTheirRecordsAndCountOnlyNewEpcs()
        {
            NurApi api = Open();
            api.Inventory();
            int added = -1;
            TagStorage tags = api.FetchTags(true, ref added);
            // added counts the EPCs new to the storage. Fetching the same two tags again adds zero
            // and leaves the count at two.
            Assert.Equal(2, added);
            // FetchTags returns the same instance that GetTagStorage exposes, so later fetches and
            // clears show through tags.
            Assert.Same(tags, api.GetTagStorage());
            Assert.Equal(Epc2, tags[1].epc);
            Assert.Equal(-67, tags[1].rssi);
            Assert.Equal(1, tags[1].antennaId);

            api.Inventory();
            api.FetchTags(true, ref added);
            Assert.Equal(0, added);
            Assert.Equal(2, tags.Count);

            api.ClearTags();
            api.Inventory();
            // Fetching with false leaves the record details unset, so rssi reads 0.
            Assert.Equal(0, api.FetchTags(false)[0].rssi);

            api.ClearTagsEx();
            Assert.Equal(0, tags.Count);
            api.Inventory();
            api.ClearIdBuffer();
            api.UpdateTagStorage(true, ref added);
            // After ClearIdBuffer nothing is left to fetch, so the update adds no tags.
            Assert.Equal(0, added);
        }

        [Fact]
        public void MoreTagsThanTheLastBufferHeld()
        {
            // One tag is on antenna 0, followed by 40 tags on antenna 1, where tag i has EPC
            // suffix i and RSSI -50 - i.
            StringBuilder lines = new StringBuilder("tag 300011112222333344445555FFFF -40 0\n");
            for (int i = 0; i < 40; i++)
                lines.AppendFormat("tag 30001111222233334444{0:X4} {1} 1\n", i, -50 - i);
            NurApi api = Open(lines.ToString());
            int added = 0;
            api.AntennaMask = NurApi.ANTENNAMASK_1;
            api.Inventory();
            api.FetchTags(true, ref added);
            // Only the antenna-0 tag is seen at first. The full mask then brings 40 new tags, many
            // more than the first fetch returned, and they must be appended after it in order.
            Assert.Equal(1, added);

            api.AntennaMask = NurApi.ANTENNAMASK_ALL;
            api.Inventory();
            api.UpdateTagStorage(true, ref added);
            TagStorage tags = api.GetTagStorage();
            Assert.Equal(40, added);
            Assert.Equal(41, tags.Count);
            for (int i = 1; i < tags.Count; i++)
            {
                Assert.Equal(string.Format("30001111222233334444{0:X4}", i - 1), NurApi.BinToHexString(tags[i].epc));
                Assert.Equal(-50 - (i - 1), tags[i].rssi);
            }
        }

        [Fact]
        public void OldNativeRecordLayout()
        {
            // The version line makes the reader report an older version, whose records must still
            // decode to the same EPC, RSSI and antenna values.
            NurApi api = Open("version 1.4.0\n" + TwoTags);
            api.Inventory();
            int added = 0;
            TagStorage tags = api.FetchTags(true, ref added);
            Assert.Equal(2, added);
            Assert.Equal(Epc1, tags[0].epc);
            Assert.Equal(-52, tags[0].rssi);
            Assert.Equal(Epc2, tags[1].epc);
            Assert.Equal(1, tags[1].antennaId);
        }

        [Fact]
        public void PeriodicInventoryNotifiesEachRoundUntilStopped()
        {
            NurApi api = Open();
            int rounds = 0, stopped = 0;
            api.PeriodicInventoryEvent += (s, e) =>
            {
                // The handler counts the notification that reports the run stopped, and it fetches
                // tags in rounds that found any.
                if (e.data.stopped != 0)
                    stopped++;
                else if (e.data.tagsFound > 0)
                    api.FetchTags();
                rounds = e.data.roundsDone;
            };
            api.StartPeriodicInventory(0, 0, 0);
            Assert.True(api.IsPeriodicInventoryRunning());
            Assert.NotEqual(0, ErrorOf(() => api.StartPeriodicInventory(0, 0, 0)));
            WaitFor(() => rounds >= 3);
            // With true, the stop waits for the stop notification, so stopped is already 1 on
            // return. The second run is stopped without it, and its notification is awaited.
            api.StopPeriodicInventory(true);
            Assert.False(api.IsPeriodicInventoryRunning());
            Assert.Equal(1, stopped);
            Assert.Equal(2, api.GetTagStorage().Count);

            api.StartPeriodicInventory(0, 0, 0);
            api.StopPeriodicInventory();
            Assert.False(api.IsPeriodicInventoryRunning());
            WaitFor(() => stopped == 2);
        }
    }
}
