/*
 * Page read returning a status code, with the bytes through data.
 */
namespace TELSALIA.ISO14443_Reader
{
	public interface IMifareUltraLight
	{
		int Read(byte page, out byte[] data);
	}
}
