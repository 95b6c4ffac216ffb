/*
 * Picks the sector key; General Authenticate sends 0x60 for A, 0x61 for B.
 */
namespace TELSALIA.ISO14443_Reader
{
	public enum MFKeyType
	{
		MF_KEYA,
		MF_KEYB
	}
}
