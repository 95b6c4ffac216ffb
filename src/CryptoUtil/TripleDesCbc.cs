using System.Linq;
using System.Security.Cryptography;

namespace TELSALIA.CryptoUtil
{
	// 2-key 3DES CBC without padding: the 16-byte key K1 K2 runs as K1 K2 K1.
	public class TripleDesCbc
	{
		public static byte[] Transform(bool encrypt, byte[] key, byte[] iv, byte[] data)
		{
			using (TripleDES des = TripleDES.Create())
			{
				des.Key = key.Concat(key.Take(8)).ToArray();
				return encrypt ? des.EncryptCbc(data, iv, PaddingMode.None) : des.DecryptCbc(data, iv, PaddingMode.None);
			}
		}
	}
}
