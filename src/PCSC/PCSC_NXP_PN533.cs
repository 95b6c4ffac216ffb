/*
 * Adapts the MIFARE load-keys command to NXP PN533 readers and inherits all other behaviour from
 * the base MifareClassicUL.
 */
using System;
using TELSALIA.Apdu;
using TELSALIA.SCard;
using TELSALIA.ISO14443_Reader;

using TELSALIA.Util.Hex;

namespace TELSALIA.PCSC
{
	/// <summary>
	/// NXP PN533
	/// </summary>
	public class PCSC_NXP_PN533 : PCSCReader.MifareClassicUL 
	{
		private PCSCReader pcscReader = null;

		public PCSC_NXP_PN533 (PCSCReader pcscReader) : base(pcscReader)
		{
			this.pcscReader = pcscReader;
		}



		protected override string GetMifareClassicCmdApduLoadKeys(byte[] key, MFKeyType mfKeyType)
		{
			// The string is always "FF 82 00 00 06" plus the key hex, whichever key type is
			// requested.
			return String.Format("FF 82 00 00 06" + TELSALIA.Util.Hex.HexFormatting.ToHexString(key)
				);
		}
	}
}
