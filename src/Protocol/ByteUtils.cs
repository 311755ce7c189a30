/*
 * Provides the big-endian field readers and writers used to build and parse frames, plus
 * conversions for display: hex text, BCD, tenths of a kelvin to tenths of a degree, fixed-point
 * formatting, and the CRC-16 checked on each frame. The ref-index overloads move the index past
 * each field, so consecutive fields can be read or written in sequence. The BE variants take a
 * fixed index and leave it unchanged.
 */
using System;
using System.Globalization;
using System.Text;

namespace app_pc.Protocol
{
    /// <summary>
    /// 字节读写与数值换算工具。多字节字段一律大端；各方法不做越界检查，由调用方保证长度。
    /// </summary>
    public static class ByteUtils
    {
        /// <summary>
        /// 解析十六进制文本（如 "000A"）；空文本或非法文本返回 false
        /// </summary>
        public static bool TryParseHex(string text, out ushort value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // AllowHexSpecifier accepts hex digits only, with no 0x prefix, and values above FFFF
            // return false.
            return ushort.TryParse(text.Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
        }

        public static byte ReadByte(byte[] data, ref int index)
        {
            return data[index++];
        }

        public static short ReadInt16(byte[] data, ref int index)
        {
            // Reinterprets the 16-bit pattern, so 0xFFFF becomes -1.
            return (short)ReadUInt16(data, ref index);
        }

        public static ushort ReadUInt16(byte[] data, ref int index)
        {
            ushort value = ReadUInt16BE(data, index);
            index += 2;
            return value;
        }

        public static int ReadInt32(byte[] data, ref int index)
        {
            // In the default unchecked context, 0xFFFFFFFF becomes -1.
            return (int)ReadUInt32(data, ref index);
        }

        public static uint ReadUInt32(byte[] data, ref int index)
        {
            uint value = ReadUInt32BE(data, index);
            index += 4;
            return value;
        }

        public static void WriteUInt8(byte[] data, ref int index, byte value)
        {
            data[index++] = value;
        }

        /// <summary>
        /// This overload writes at a plain index and does not advance it.
        /// </summary>
        public static void WriteUInt8(byte[] data, int index, byte value)
        {
            data[index] = value;
        }

        public static void WriteUInt16(byte[] data, ref int index, ushort value)
        {
            WriteUInt16BE(data, index, value);
            index += 2;
        }

        public static void WriteUInt32(byte[] data, ref int index, uint value)
        {
            WriteUInt32BE(data, index, value);
            index += 4;
        }

        public static ushort ReadUInt16BE(byte[] data, int index)
        {
            return (ushort)((data[index] << 8) | data[index + 1]);
        }

        public static uint ReadUInt32BE(byte[] data, int index)
        {
            return ((uint)data[index] << 24) | ((uint)data[index + 1] << 16) | ((uint)data[index + 2] << 8) | data[index + 3];
        }

        public static void WriteUInt16BE(byte[] data, int index, ushort value)
        {
            data[index] = (byte)(value >> 8);
            data[index + 1] = (byte)value;
        }

        public static void WriteUInt32BE(byte[] data, int index, uint value)
        {
            data[index] = (byte)(value >> 24);
            data[index + 1] = (byte)(value >> 16);
            data[index + 2] = (byte)(value >> 8);
            data[index + 3] = (byte)value;
        }

        /// <summary>
        /// 转为空格分隔的十六进制文本，如 "01 03 0A"
        /// </summary>
        public static string ToHex(byte[] data)
        {
            if (data == null)
            {
                return string.Empty;
            }
            // Capacity is two hex digits plus one separator per byte.
            StringBuilder builder = new StringBuilder(data.Length * 3);
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(' ');
                }
                builder.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        public static int BcdToInt(byte value)
        {
            // Example: 0x25 gives 2 * 10 + 5 = 25.
            return (value >> 4) * 10 + (value & 0x0F);
        }

        public static byte IntToBcd(int value)
        {
            // Example: 25 gives (2 << 4) | 5 = 0x25; meaningful for 0 to 99.
            return (byte)(((value / 10) << 4) | (value % 10));
        }

        /// <summary>
        /// 0.1K 转 0.1℃
        /// </summary>
        public static short ToCelsiusTimes10(short kelvinTimes10)
        {
            // Example: 2981 (298.1 K) gives 250, that is 25.0 degrees.
            return (short)(kelvinTimes10 - 2731);
        }

        /// <summary>
        /// 0.1℃ 转 0.1K
        /// </summary>
        public static short ToKelvinTimes10(short celsiusTimes10)
        {
            return (short)(celsiusTimes10 + 2731);
        }

        /// <summary>
        /// value / divisor，保留 log10(divisor) 位小数，如 (-12345, 1000) 得 "-12.345"
        /// </summary>
        public static string FormatSigned(int value, double divisor)
        {
            // Example: (1234, 10) gives "123.4".
            return (value / divisor).ToString("F" + Decimals(divisor), CultureInfo.InvariantCulture);
        }

        public static string FormatUnsigned(uint value, double divisor)
        {
            return (value / divisor).ToString("F" + Decimals(divisor), CultureInfo.InvariantCulture);
        }

        private static int Decimals(double divisor)
        {
            // The rounded log10 of the divisor, never below zero: 1 gives 0, 10 gives 1, 100 gives
            // 2.
            return Math.Max(0, (int)Math.Round(Math.Log10(divisor)));
        }

        public static uint ToDeviceScaled(uint value, int scaleFactor)
        {
            return (uint)(value * scaleFactor);
        }

        public static uint FromDeviceScaled(uint raw, int scaleFactor)
        {
            // Integer division truncates, so 57 with factor 10 gives 5.
            return (uint)(raw / scaleFactor);
        }

        /// <summary>
        /// CRC-16/MODBUS（初值 0xFFFF，反射多项式 0xA001）
        /// </summary>
        public static ushort Crc16(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Shifts right one bit and XORs the polynomial whenever the bit shifted out
                    // was 1.
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            // AppendCrc stores this value low byte first.
            return crc;
        }
    }
}
