namespace TELSALIA.ISO14443_Reader
{
	public interface IMifareUltraLightC
	{
		// 0 when card and reader prove the same 16-byte 3DES key, else -1.
		int AuthenticateUltraLightC(byte[] key);
	}
}
