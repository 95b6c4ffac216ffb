using System.Collections.Generic;

namespace TELSALIA.Apdu
{
	// Lc and Data only when Data holds bytes; Le null sends none, 0 sends 00.
	public class CmdApdu
	{
		public byte CLA { get; set; }
		public byte INS { get; set; }
		public byte P1 { get; set; }
		public byte P2 { get; set; }
		public byte[] Data { get; set; }
		public int? Le { get; set; }

		public byte[] GetBytes()
		{
			List<byte> apdu = new List<byte> { CLA, INS, P1, P2 };
			if (Data != null && Data.Length > 0)
			{
				apdu.Add((byte)Data.Length);
				apdu.AddRange(Data);
			}
			if (Le != null)
			{
				apdu.Add((byte)Le);
			}
			return apdu.ToArray();
		}
	}
}
