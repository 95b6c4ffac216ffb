/*
 * Expected status words, as passed to the Exchange status checks.
 */
namespace TELSALIA.Apdu
{
	public enum SW1SW2_CODE : ushort
	{
		NO_ERROR_9000 = 0x9000
	}
}
