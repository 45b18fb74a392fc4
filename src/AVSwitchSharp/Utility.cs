/*
 * Converts a ushort to and from a two-byte little-endian array, and copies a slice of a byte array
 * into a new array.
 */
using System;

namespace AVSwitchSharp
{
	internal class Utility
	{
		public static ushort FormattedBytesToUInt16(byte[] bytes)
		{
			if (bytes.Length != 2)
			{
				return 0;
			}
			// Low byte comes first, so {0x34, 0x12} gives 0x34 + 0x1200 = 0x1234.
			return (ushort)(bytes[0] + (bytes[1] << 8));
		}

		public static byte[] UInt16ToFormattedBytes(ushort value)
		{
			return new byte[2]
			{
				(byte)(value & 0xFF),
				(byte)((value >> 8) & 0xFF)
			};
		}

		public static byte[] ByteSubstring(byte[] buffer, int start)
		{
			return ByteSubstring(buffer, start, buffer.Length - start);
		}

		public static byte[] ByteSubstring(byte[] buffer, int start, int length)
		{
			byte[] array = new byte[length];
			Buffer.BlockCopy(buffer, start, array, 0, length);
			return array;
		}
	}
}
