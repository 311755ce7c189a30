/*
 * Pins ByteUtils behaviour with worked values: hex parsing into a ushort, BCD, tenth-of-a-degree
 * temperature conversion, divisor-based formatting, big-endian reads and writes, and CRC-16.
 */
using System.Text;
using app_pc.Protocol;
using Xunit;

namespace app_pc.Tests
{
    public class ByteUtilsTests
    {
        [Fact]
        public void TryParseHex_AcceptsHexText_AndRejectsEmptyOrBad()
        {
            Assert.True(ByteUtils.TryParseHex("000A", out ushort value));
            Assert.Equal(0x000A, value);
            Assert.True(ByteUtils.TryParseHex("ff01", out value));
            Assert.Equal(0xFF01, value);
            Assert.False(ByteUtils.TryParseHex("", out _));
            Assert.False(ByteUtils.TryParseHex(null, out _));
            Assert.False(ByteUtils.TryParseHex("00G1", out _));
            // Five hex digits exceed a ushort, so "10000" fails instead of wrapping.
            Assert.False(ByteUtils.TryParseHex("10000", out _));
        }

        [Fact]
        public void Bcd_ConvertsBothWays()
        {
            // Each nibble of a BCD byte is one decimal digit: 0x59 holds 5 and 9.
            Assert.Equal(59, ByteUtils.BcdToInt(0x59));
            Assert.Equal(0x26, ByteUtils.IntToBcd(26));
            Assert.Equal(0x09, ByteUtils.IntToBcd(9));
        }

        [Fact]
        public void Temperatures_ConvertBetweenTenthsOfKelvinAndCelsius()
        {
            // The pairs imply an offset of 2731 tenths: 2981 − 2731 = 250, that is 25.0 °C, and
            // 2631 − 2731 = −100.
            Assert.Equal(250, ByteUtils.ToCelsiusTimes10(2981));
            Assert.Equal(-100, ByteUtils.ToCelsiusTimes10(2631));
            Assert.Equal(2981, ByteUtils.ToKelvinTimes10(250));
        }

        [Fact]
        public void Format_UsesDecimalsOfDivisor()
        {
            // Decimals follow the divisor: 1000 gives three and 10 gives one, with trailing zeros
            // kept as in "3.000".
            Assert.Equal("-12.345", ByteUtils.FormatSigned(-12345, 1000.0));
            Assert.Equal("25.3", ByteUtils.FormatUnsigned(253, 10.0));
            Assert.Equal("3.000", ByteUtils.FormatUnsigned(3000, 1000.0));
        }

        [Fact]
        public void BigEndianReadsAndWrites_AdvanceOffset()
        {
            byte[] data = { 0x7F, 0xFF, 0xFE, 0x12, 0x34, 0x56, 0x78, 0x80, 0x00, 0x00, 0x01 };
            int index = 0;
            Assert.Equal(0x7F, ByteUtils.ReadByte(data, ref index));
            // 0xFFFE read as signed 16-bit is −2; later 0x80000001 as signed 32-bit is
            // int.MinValue + 1.
            Assert.Equal(-2, ByteUtils.ReadInt16(data, ref index));
            Assert.Equal(0x12345678u, ByteUtils.ReadUInt32(data, ref index));
            Assert.Equal(int.MinValue + 1, ByteUtils.ReadInt32(data, ref index));
            // Offsets add up as 1 + 2 + 4 + 4 = 11, consuming the whole array.
            Assert.Equal(11, index);

            byte[] buffer = new byte[7];
            index = 0;
            ByteUtils.WriteUInt8(buffer, ref index, 0xAA);
            ByteUtils.WriteUInt16(buffer, ref index, 0x0102);
            ByteUtils.WriteUInt32(buffer, ref index, 0x03040506);
            Assert.Equal(7, index);
            Assert.Equal(new byte[] { 0xAA, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 }, buffer);
            // This overload takes a plain offset and reads the bytes at positions 3 and 4 without
            // advancing anything.
            Assert.Equal(0x0304, ByteUtils.ReadUInt16BE(buffer, 3));
        }

        [Fact]
        public void Crc16_GivesModbusCheckValue()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            // 0x4B37 is the standard CRC-16/MODBUS check value for the ASCII digits 1 to 9.
            Assert.Equal(0x4B37, ByteUtils.Crc16(data, 0, data.Length));
        }
    }
}
