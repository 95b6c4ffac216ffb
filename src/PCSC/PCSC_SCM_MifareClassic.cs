/*
 * Adapts the MIFARE load-keys command to generic SCM Microsystems readers, where the key type goes
 * into the APDU header.
 */
using System;
using TELSALIA.Apdu;
using TELSALIA.SCard;
using TELSALIA.ISO14443_Reader;


namespace TELSALIA.PCSC
{
	/// <summary>
	/// SCM SCL
	/// </summary>
	public class PCSC_SCM_MifareClassic : PCSCReader.MifareClassicUL 
	{
		private PCSCReader pcscReader = null;

		public PCSC_SCM_MifareClassic (PCSCReader pcscReader) : base(pcscReader)
		{
			this.pcscReader = pcscReader;
		}



		protected override string GetMifareClassicCmdApduLoadKeys(byte[] key, MFKeyType mfKeyType)
		{
			byte keyType;

			if (MFKeyType.MF_KEYA == mfKeyType)
			{
					keyType = 0x60;
			}
			else // MF_KEYB
			{
					keyType = 0x61; 
			}

			// The key type fills P2 as two hex digits, so key A gives "FF 82 00 60 06…" and key B
			// gives "FF 82 00 61 06…".
			return String.Format("FF 82 00 {0:X2} 06" + TELSALIA.Util.Hex.HexFormatting.ToHexString(key), keyType);
		}
	}
}
