using System;
using TELSALIA.Util.Hex;

namespace TELSALIA.DesFireUtil
{
	// A native DESFire reply: the card status byte, then the data; status 0xFFFF: no reply.
	public class DesFireResponse
	{
		public byte CardStatus { get; private set; }
		public byte[] Data { get; private set; }

		public DesFireResponse(int status, byte[] buffer, int length)
		{
			if (buffer != null)
			{
				CardStatus = buffer[0];
				Data = new byte[length - 1];
				Array.Copy(buffer, 1, Data, 0, Data.Length);
			}
		}

		public override string ToString()
		{
			return Data == null ? "<-- No Card Response" : String.Format("<-- DesFire Card Status: 0x{0:X2} Data: 0x{1}", CardStatus, HexFormatting.DumpHex(Data));
		}
	}
}
