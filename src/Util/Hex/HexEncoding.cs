using System;

namespace TELSALIA.Util.Hex
{
	public class HexEncoding
	{
		// Hex digits to bytes; white space between them is ignored.
		public static byte[] GetBytes(string hex)
		{
			return Convert.FromHexString(String.Concat(hex.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));
		}
	}
}
