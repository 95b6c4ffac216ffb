/*
 * Adapts MIFARE Classic and Ultralight access to ACS ACR1xx readers by overriding how the
 * load-keys APDU string is built and how a block is read. Read sends an FF B0 read-binary APDU
 * through the shared PCSCReader and requires status 9000. It traces the returned data, and maps
 * each failure kind to a return code instead of throwing.
 */
using System;
using System.Diagnostics;
using TELSALIA.Apdu;
using TELSALIA.SCard;
using TELSALIA.ISO14443_Reader;

using TELSALIA.Util.Hex;

namespace TELSALIA.PCSC
{
	/// <summary>
	/// ACS ACR 120 CF 122
	/// </summary>
	public class PCSC_ACS_ACR1xx : PCSCReader.MifareClassicUL 
	{
		/// <summary>
		/// PC/SC status codes that Read treats as "no card" when tracing a WinSCardException.
		/// </summary>
		private const int SCARD_W_REMOVED_CARD = unchecked((int)0x80100069);
		private const int SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C);

		private PCSCReader pcscReader = null;

		public PCSC_ACS_ACR1xx (PCSCReader pcscReader) : base(pcscReader)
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

			// The resulting string is the header "FF 82 00 00 06" followed directly by the key's
			// hex text.
			return String.Format("FF 82 00 00 06" + TELSALIA.Util.Hex.HexFormatting.ToHexString(key), keyType);
        }


		/// <summary>
		/// Returns 0 on success, -1 on APDU or other errors, or the WinSCard status code, with data
		/// set to null on every failure.
		/// </summary>
		public override int Read(byte block, out byte[] data)
		{
			int ret = -1;
			try
			{
				SaveSCardTraceStatus();
				
				
				Trace.WriteLineIf(enableReaderTrace, 
					String.Format("--> Read MIFARE Block = {0}", block)			
					);
	
				string cmdApdu;
				// Ultralight blocks are read as 4 bytes (Le 04) and Classic blocks as 16 bytes (Le
				// 10 hex); block 5 on Classic gives "FF B0 00 05 10".
				if (pcscReader.ClessCardType == PCSCReader.CLESS_CARD_TYPE.MIFARE_ULTRALIGHT)
				{
					cmdApdu = String.Format("FF B0 00 {0:X2} 04", block);
				}
				else
				{
					cmdApdu= String.Format("FF B0 00 {0:X2} 10", block);
				}

				// Any status other than 9000 is expected to surface as an ApduException and is
				// handled by the catch below.
				TELSALIA.Apdu.RespApdu respApdu = pcscReader.Exchange(cmdApdu, 
					(ushort)SW1SW2_CODE.NO_ERROR_9000 );
				data = respApdu.Data;

				// The decoded Int32 is traced only for a 16-byte block in MIFARE value format;
				// everything else is dumped as plain hex.
				if (MifareClassicUtil.IsValueFormat(data) && data.Length == 16)
				{
					Trace.WriteLineIf(enableReaderTrace,
						String.Format("<-- Card Data 0x{0}  Mifare Value: {1}", 
						HexFormatting.DumpHex(data),  
						MifareClassicUtil.ValueFormatToInt32(data))
						);
				}
				else
				{
					Trace.WriteLineIf(enableReaderTrace,
						String.Format("<-- Card Data 0x{0}", HexFormatting.Dump(data, data.Length))
						);
				}
				ret = 0;
			}
			catch ( ApduException apduEx )
			{
				ret = -1;
				data = null;

				// Status 6982 is reported as a MIFARE authentication failure; any other APDU error
				// is traced with its message.
				if ( apduEx.ResponseSW1SW2 == 0x6982 )
				{
					Trace.WriteLineIf(enableReaderTrace,
						String.Format("<-- Mifare Auth. Failed")
						);

				}
				else
				{
					Trace.WriteLineIf(enableReaderTrace,
						String.Format("<-- {0}", apduEx.Message)
						);
				}
			}
			catch (WinSCardException ex)
			{
				ret = ex.Status;
				data = null;
				
				
				if (ex.Status == SCARD_W_REMOVED_CARD 
					||
					ex.Status == SCARD_E_NO_SMARTCARD 
					)
				{
					Trace.WriteLineIf(enableReaderTrace,
						String.Format("<-- No Card Response")
						);
				}
				else
				{
					Trace.WriteLineIf(enableReaderTrace,
						String.Format("<-- {0}", (ReturnCodes.SCARD_ERROR)(uint)ex.Status)
						);
				}
				
			}
			catch (Exception excpt)
			{
				ret = -1;
				data = null;
				Trace.WriteLineIf(enableReaderTrace, excpt.Message);

			}
			finally
			{
				// Runs on every path so the trace setting saved at the start of Read is always put
				// back.
				RestorSCardTraceStatus();
			}

			return ret;

		}
	}
}
