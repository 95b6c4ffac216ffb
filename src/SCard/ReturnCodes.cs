/*
 * PC/SC error codes that WinSCardException can show by name.
 */
namespace TELSALIA.SCard
{
	public class ReturnCodes
	{
		public enum SCARD_ERROR : uint
		{
			SCARD_E_NO_SMARTCARD = 0x8010000C,
			SCARD_W_REMOVED_CARD = 0x80100069
		}
	}
}
