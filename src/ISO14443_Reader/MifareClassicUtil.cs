namespace TELSALIA.ISO14443_Reader
{
	public class MifareClassicUtil
	{
		// Value block: value, ~value, value (4 bytes, little endian), addr, ~addr, addr, ~addr.
		public static bool IsValueFormat(byte[] data)
		{
			if (data.Length != 16)
			{
				return false;
			}
			for (int i = 0; i < 4; i++)
			{
				if (data[i] != data[i + 8] || data[i] != (byte)~data[i + 4])
				{
					return false;
				}
			}
			return data[12] == data[14] && data[13] == data[15] && data[12] == (byte)~data[13];
		}

		public static int ValueFormatToInt32(byte[] data)
		{
			return data[0] | data[1] << 8 | data[2] << 16 | data[3] << 24;
		}
	}
}
