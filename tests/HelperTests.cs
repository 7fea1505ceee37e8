/*
 * Tests the static NurApi helpers that need no reader: hex conversion, array resizing and
 * comparison, the tag-error check, bit-buffer packing, and reading native byte layouts back into
 * structs. Each expectation is worked out by hand from small inputs.
 */
using System;
using Xunit;

namespace NurApiDotNet.Tests
{
    /// <summary>The static helpers.</summary>
    public class HelperTests : ReaderTest
    {
        [Fact]
        public void HexConversions()
        {
            byte[] buf = { 0x0A, 0xFF, 0x05 };
            Assert.Equal("0AFF05", NurApi.BinToHexString(buf));
            Assert.Equal("0A:FF:05", NurApi.BinToHexString(buf, ":"));
            // A bare number limits how many bytes are converted; with a separator given, 0
            // converts the whole buffer.
            Assert.Equal("0AFF", NurApi.BinToHexString(buf, 2));
            Assert.Equal("0A-FF", NurApi.BinToHexString(buf, "-", 2));
            Assert.Equal("0A-FF-05", NurApi.BinToHexString(buf, "-", 0));
            Assert.Equal("", NurApi.BinToHexString(new byte[0], ":"));

            Assert.Equal(buf, NurApi.HexStringToBin("0aFf05"));
            // An odd-length string keeps its last digit as a byte of its own, so "ABC" gives 0xAB
            // and then 0x0C.
            Assert.Equal(new byte[] { 0xAB, 0x0C }, NurApi.HexStringToBin("ABC"));
            Assert.Equal(buf, NurApi.HexStringToBin("0A:FF:05", ":"));
            Assert.Equal(buf, NurApi.HexStringToBin("0AFF05", ""));
            Assert.Throws<FormatException>(() => NurApi.HexStringToBin("0G"));
            Assert.Throws<FormatException>(() => NurApi.HexStringToBin("0A FF"));
            // With a separator, a missing separator fails, and so does a one-digit group such as
            // the final "F" in "0A:F".
            Assert.Throws<FormatException>(() => NurApi.HexStringToBin("0AFF", ":"));
            Assert.Throws<FormatException>(() => NurApi.HexStringToBin("0A:F", ":"));
            Assert.Throws<FormatException>(() => NurApi.HexStringToBin(null, ":"));
        }

        [Fact]
        public void ArraysAndErrors()
        {
            byte[] buf = { 1, 2, 3 };
            // Asking for the current length returns the same instance; growing pads with zeros or
            // nulls, and shrinking truncates.
            Assert.Same(buf, NurApi.ResizeArray(buf, 3));
            Assert.Equal(new byte[] { 1, 2, 3, 0, 0 }, NurApi.ResizeArray(buf, 5));
            Assert.Equal(new byte[] { 1, 2 }, NurApi.ResizeArray(buf, 2));
            string[] names = { "a", "b" };
            Assert.Same(names, NurApi.ResizeArrayT(names, 2));
            Assert.Equal(new[] { "a", "b", null }, NurApi.ResizeArrayT(names, 3));

            Assert.True(NurApi.MemCompare(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            // Two nulls or two empty arrays are equal; null against an array, or arrays of
            // different length, are not.
            Assert.True(NurApi.MemCompare(null, null));
            Assert.True(NurApi.MemCompare(new byte[0], new byte[0]));
            Assert.False(NurApi.MemCompare(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            Assert.False(NurApi.MemCompare(new byte[] { 1 }, new byte[] { 1, 2 }));
            Assert.False(NurApi.MemCompare(new byte[] { 1 }, null));

            Assert.True(NurApi.IsTagError(3) && NurApi.IsTagError(4) && NurApi.IsTagError(11) && NurApi.IsTagError(15) && NurApi.IsTagError(66));
            Assert.False(NurApi.IsTagError(0) || NurApi.IsTagError(NurApiErrors.NOTAG) || NurApi.IsTagError(5));
        }

        [Fact]
        public void BitBuffers()
        {
            byte[] buf = new byte[4];
            // Bits are packed most-significant first from the given offset. 0x5 in 3 bits is 101,
            // and 0x1FF in 9 bits is nine ones, giving 1011 1111 1111 = 0xBF 0xF0 and a pointer of
            // 12.
            int ptr = NurApi.BitBufferAddValue(buf, 0x5, 3, 0);
            ptr = NurApi.BitBufferAddValue(buf, 0x1FF, 9, ptr);
            Assert.Equal(12, ptr);
            Assert.Equal(new byte[] { 0xBF, 0xF0, 0, 0 }, buf);
            // Adding 21 bits at bit 12 would need 33 bits, more than the 32 the buffer holds, so
            // it throws.
            Assert.Throws<NurApiException>(() => NurApi.BitBufferAddValue(buf, 1, 21, ptr));

            buf = new byte[3];
            ptr = NurApi.BitBufferAddEBV32(buf, 5, 0);
            // EBV uses 7 data bits per byte, with the top bit flagging that another byte follows:
            // 5 is 0x05, and 300 = 2*128 + 44 becomes 0x82 0x2C.
            ptr = NurApi.BitBufferAddEBV32(buf, 300, ptr);
            Assert.Equal(24, ptr);
            Assert.Equal(new byte[] { 0x05, 0x82, 0x2C }, buf);
            // The three bytes are full at bit 24, so one more value throws.
            Assert.Throws<NurApiException>(() => NurApi.BitBufferAddEBV32(buf, 1, ptr));
        }

        [Fact]
        public void ArrayConversionsReadTheNativeLayout()
        {
            EthConfig eth = new EthConfig { title = "Gate", serverPort = 4333, mac = new byte[6] };
            // Each struct is turned into bytes by Bytes and read back by its converter. A field
            // that survives the round trip, including the strings of the nested EthConfig, shows
            // the converter uses the same layout.
            DevInfoData dev = NurApi.ArrayToInfoData(Bytes(new DevInfoData { serial = "NS1", eth = eth }));
            Assert.Equal("NS1", dev.serial);
            Assert.Equal("Gate", dev.eth.title);
            Assert.Equal(4333, dev.eth.serverPort);
            Assert.Equal(9, NurApi.ArrayToClientInfoData(Bytes(new ClientInfoData { port = 9 })).port);
            Assert.Equal(2, NurApi.ArrayToInvData(Bytes(new PeriodicInventoryData { tagsFound = 2 })).tagsFound);
            Assert.Equal(7, NurApi.ArrayToPrgProgressData(Bytes(new PrgProgressData { totalPages = 7 })).totalPages);
            Assert.Equal(1, NurApi.ArrayToIOChangeData(Bytes(new IOChangeData { dir = 1 })).dir);
        }
    }
}
