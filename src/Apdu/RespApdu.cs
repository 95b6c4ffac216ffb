/*
 * Splits a raw response into data and the trailing two-byte status word; a response under two
 * bytes gives empty data and SW1SW2 0.
 */
using System;

namespace TELSALIA.Apdu
{
	public class RespApdu
	{
		public byte[] Data { get; private set; }
		public ushort SW1SW2 { get; private set; }

		public RespApdu(byte[] response)
		{
			Data = new byte[Math.Max(response.Length - 2, 0)];
			Array.Copy(response, Data, Data.Length);
			if (response.Length >= 2)
			{
				SW1SW2 = (ushort)(response[Data.Length] << 8 | response[Data.Length + 1]);
			}
		}
	}
}
