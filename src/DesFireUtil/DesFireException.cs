/*
 * Native DESFire failure: with no card status the message shows the exchange status, else the
 * card's; the constructor traces the message when trace is set.
 */
using System;
using System.Diagnostics;

namespace TELSALIA.DesFireUtil
{
	public class DesFireException : Exception
	{
		public DesFireException(bool trace, int status, byte expectedCardStatus, byte? cardStatus)
			: base(cardStatus == null
				? String.Format("DesFire: no card response (0x{0:X4}), expected 0x{1:X2}", status, expectedCardStatus)
				: String.Format("DesFire: card status 0x{0:X2}, expected 0x{1:X2}", cardStatus, expectedCardStatus))
		{
			Trace.WriteLineIf(trace, "<-- " + Message);
		}
	}
}
