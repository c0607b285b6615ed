namespace RallaRia.Core.Util
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Converts numbers to and from bytes in a chosen byte order, and bytes to hex text. The
	/// overloads without an Endian use big-endian (network) order.
	/// </summary>
	public static class ConverterUtil
	{
		public enum Option
		{
			Lowercase
		}

		public static byte[] ToBytes(int value)
		{
			return ToBytes(value, Endian.Big);
		}

		public static byte[] ToBytes(short value)
		{
			return ToBytes(value, Endian.Big);
		}

		public static byte[] ToBytes(int value, Endian endian)
		{
			return ToBytes(value, sizeof(int), endian);
		}

		public static byte[] ToBytes(short value, Endian endian)
		{
			return ToBytes(value, sizeof(short), endian);
		}

		public static byte[] ToBytes(long value, Endian endian)
		{
			return ToBytes(value, sizeof(long), endian);
		}

		public static byte[] ToBytes(double value, Endian endian)
		{
			return ToBytes(BitConverter.DoubleToInt64Bits(value), endian);
		}

		public static short ToInt16(byte[] bytes, int index, Endian endian)
		{
			return (short)ToValue(bytes, index, sizeof(short), endian);
		}

		/// <summary>
		/// Reads length bytes, big-endian, as one integer.
		/// </summary>
		public static short ToInt16(byte[] bytes, int index, int length)
		{
			return (short)ToValue(bytes, index, length, Endian.Big);
		}

		public static int ToInt32(byte[] bytes, int index)
		{
			return ToInt32(bytes, index, Endian.Big);
		}

		public static int ToInt32(byte[] bytes, int index, Endian endian)
		{
			return (int)ToValue(bytes, index, sizeof(int), endian);
		}

		/// <summary>
		/// Reads length bytes, big-endian, as one integer; two bytes give 0 to 65535.
		/// </summary>
		public static int ToInt32(byte[] bytes, int index, int length)
		{
			return ToInt32(bytes, index, length, Endian.Big);
		}

		public static int ToInt32(byte[] bytes, int index, int length, Endian endian)
		{
			return (int)ToValue(bytes, index, length, endian);
		}

		public static long ToInt64(byte[] bytes, int index, Endian endian)
		{
			return ToValue(bytes, index, sizeof(long), endian);
		}

		public static double ToDouble(byte[] bytes, int index, Endian endian)
		{
			return BitConverter.Int64BitsToDouble(ToInt64(bytes, index, endian));
		}

		/// <summary>
		/// Two upper case hex digits.
		/// </summary>
		public static string ToHexString(byte value)
		{
			return value.ToString("X2");
		}

		/// <summary>
		/// The count bytes from index in hex, joined by the separator.
		/// </summary>
		public static string ToHexString(ICollection<byte> bytes, int index, int count, Option option, string separator)
		{
			string format = option == Option.Lowercase ? "x2" : "X2";
			return string.Join(separator, bytes.Skip(index).Take(count).Select(value => value.ToString(format)));
		}

		private static byte[] ToBytes(long value, int size, Endian endian)
		{
			var bytes = new byte[size];
			for (int i = 0; i < size; i++)
			{
				// i counts from the least significant byte.
				bytes[endian == Endian.Big ? size - 1 - i : i] = (byte)(value >> (8 * i));
			}
			return bytes;
		}

		private static long ToValue(byte[] bytes, int index, int length, Endian endian)
		{
			long value = 0;
			for (int i = 0; i < length; i++)
			{
				// i counts from the most significant byte.
				value = (value << 8) | bytes[endian == Endian.Big ? index + i : index + length - 1 - i];
			}
			return value;
		}
	}
}
