/*
 * Pins Crc32 to fixed outputs and checks that updating in pieces matches one call over the whole
 * array.
 */
using BasicCard;
using Xunit;

namespace Security.Tests
{
    public class Crc32Tests
    {
        [Fact]
        public void ByteOneFromZeroAndSplitUpdates()
        {
            Assert.Equal(0x01460000, Crc32.Calculate(new byte[] { 0x01 }));
            Assert.Equal(0, Crc32.Calculate(new byte[] { 0, 0, 0 }));
            byte[] data = { 0x12, 0x34, 0x56, 0x78, 0x9A };
            Crc32 crc = new Crc32();
            // Two bytes, one byte, then two bytes cover the same five bytes in order.
            crc.Update(data, 0, 2);
            crc.Update(data[2]);
            crc.Update(data, 3, 2);
            Assert.Equal(Crc32.Calculate(data), crc.CRC);
        }
    }
}
