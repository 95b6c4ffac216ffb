/*
 * Carries a status word that differed from the expected one; -1 marks a response shorter than two
 * bytes.
 */
using System;

namespace TELSALIA.Apdu
{
	public class ApduException : Exception
	{
		public int ResponseSW1SW2 { get; private set; }

		public ApduException(int responseSW1SW2, ushort expectedSW1SW2)
			: base(String.Format("SW1SW2 = {0:X4}, expected {1:X4}", responseSW1SW2, expectedSW1SW2))
		{
			ResponseSW1SW2 = responseSW1SW2;
		}
	}
}
