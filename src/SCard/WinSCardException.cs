/*
 * Carries a failing PC/SC return code; the message shows its SCARD_ERROR name, or the number when
 * unnamed.
 */
using System;

namespace TELSALIA.SCard
{
	public class WinSCardException : Exception
	{
		public int Status { get; private set; }

		public WinSCardException(int status)
			: base(String.Format("{0} (0x{1:X8})", (ReturnCodes.SCARD_ERROR)(uint)status, status))
		{
			Status = status;
		}
	}
}
