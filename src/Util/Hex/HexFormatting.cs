/*
 * Formats bytes as hex for traces and messages; Dump covers only the first length bytes, so an
 * oversized receive buffer prints just what arrived.
 */
using System;

namespace TELSALIA.Util.Hex
{
	// Contiguous upper-case hex.
	public class HexFormatting
	{
		public static string ToHexString(byte[] data)
		{
			return Convert.ToHexString(data);
		}

		public static string DumpHex(byte[] data)
		{
			return Dump(data, data.Length);
		}

		public static string Dump(byte[] data, int length)
		{
			return Convert.ToHexString(data, 0, length);
		}

		public static string Dump(string prefix, byte[] data, int length)
		{
			return prefix + Dump(data, length);
		}
	}
}
