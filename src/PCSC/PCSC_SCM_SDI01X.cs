/*
 * Extends the MIFARE support for SCM SDI010/SDI011G readers with two pass-through channels. Raw
 * frames are wrapped in an FF CC APDU behind a fixed six-byte header, and the header's first six
 * bytes are removed from the reply. Native DesFire commands are wrapped in an FF DE APDU and the
 * reply is parsed into a DesFireResponse. Both paths send through the shared PCSCReader, and both
 * bracket their work with the base class's save and restore of the trace setting.
 */
using System;
using System.Diagnostics;
using TELSALIA.SCard;
using TELSALIA.Apdu;
using TELSALIA.ISO14443_Reader;
using TELSALIA.DesFireUtil;

namespace TELSALIA.PCSC
{
	public class PCSC_SCM_SDI01X : PCSCReader.MifareClassicUL, IMifareUltraLight, IExchangeDesFireNative, IMifareUltraLightC
	{
		private const int SCARD_W_REMOVED_CARD = unchecked((int)0x80100069);
		private const int SCARD_E_NO_SMARTCARD = unchecked((int)0x8010000C);

		private PCSCReader pcscReader = null;

		/// <summary>
		/// Controls the DesFire native trace output and is on by default.
		/// </summary>
		private bool enableDesFireTrace = true;
		public bool EnableDesFireTrace
		{
			get { return enableDesFireTrace ; }
			set {enableDesFireTrace = value ; }
		}


		public PCSC_SCM_SDI01X(PCSCReader pcscReader ) : base (pcscReader)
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

			return String.Format("FF 82 00 {0:X2} 06" + TELSALIA.Util.Hex.HexFormatting.ToHexString(key), keyType);
		}

		
		

		/// <summary>
		/// Returns 0 with the stripped payload in respData, -1 on a short reply or APDU or other
		/// errors, or the WinSCard status code; respData stays null on failure.
		/// </summary>
		protected override int ExchangeRawFrame(byte[] cmdData, int cmdLength, out byte[] respData, out int respLength)
		{
			RespApdu respApdu = null;
			respData = null;
			respLength = 0;
			int ret = -1;

			try
			{
				// For exactly the two-byte frame 1A 00, a MIFARE read of block 0 runs first with
				// the MIFARE and SCard traces switched off. The saved trace flags are restored
				// before the frame itself is sent.
				if (cmdData[0] == 0x1A && cmdData[1]== 0x00 && cmdLength == 2)

				{
					SaveSCardTraceStatus();
					bool tmpEnableMifTrace = pcscReader.Mifare.EnableTrace;
					bool tmpEnableMifApduTrace = pcscReader.Mifare.EnableApduTrace; 
						
					pcscReader.Mifare.EnableTrace = false;
					pcscReader.Mifare.EnableApduTrace = false;
					pcscReader.SCard.TraceSCard = false;
					byte[] tmp;
					pcscReader.Mifare.Read(0, out tmp);
					pcscReader.Mifare.EnableTrace = tmpEnableMifTrace;
					pcscReader.Mifare.EnableApduTrace= tmpEnableMifApduTrace;

					RestorSCardTraceStatus();
				}
				
				CmdApdu cmdApdu = new CmdApdu();
				cmdApdu.CLA = 0xFF;
				cmdApdu.INS = 0xCC;
				cmdApdu.P1 = 0x00;
				cmdApdu.P2 = 0x00;
				cmdApdu.Le = 0;
				// The data holds the six fixed header bytes followed by the frame, and byte 5
				// carries the frame length. Because that length is cast to a byte, lengths above
				// 255 wrap.
				cmdApdu.Data = new byte[6 + cmdLength];
				
				cmdApdu.Data[0] = 0xAE;
				cmdApdu.Data[1] = 0x05;
				cmdApdu.Data[2] = 0x01;
				cmdApdu.Data[3] = 0x08;
				cmdApdu.Data[4] = 0x00;
				cmdApdu.Data[5] = (byte)cmdLength;
				Array.Copy(cmdData, 0, cmdApdu.Data, 6, cmdLength);
				// SEND
				respApdu = pcscReader.Exchange(cmdApdu, 
					(ushort)SW1SW2_CODE.NO_ERROR_9000);

				// The reply's first six bytes mirror the header size and are removed, so a 10-byte
				// reply yields 4 payload bytes. A reply of six bytes or fewer counts as failure
				// with length 0.
				respLength = respApdu.Data.Length;
				if (respLength > 6)
				{
					respLength = respLength - 6;

					respData = new byte[respLength];
					Array.Copy(respApdu.Data, 6, respData, 0, respLength);
					ret = 0;
				}
				else
				{
					respLength = 0;
					ret = -1;
				}
			}
			catch ( ApduException apdu)
			{
				ret = -1;
				Trace.WriteLineIf(enableReaderTrace, 
					String.Format("<-- {0}", apdu.Message)
					);
			}
			catch (WinSCardException ex)
			{
				ret = ex.Status;
				
				
				if ( ex.Status == SCARD_W_REMOVED_CARD 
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
				Trace.WriteLineIf(enableReaderTrace, excpt.Message);

			}
			finally
			{
			}
 

			return ret; 

		}

		/// <summary>
		/// The overloads chain from string to bytes to the final byte[] version; a null expected
		/// status means the card status is not checked.
		/// </summary>
		public DesFireResponse ExchangeDesFireNative(string desFireCommand)
		{
			return ExchangeDesFireNative(desFireCommand, null);
		}

		public DesFireResponse ExchangeDesFireNative(String desFireCommand, byte? expectedCardStatus)
		{
			byte[] sendBuffer = TELSALIA.Util.Hex.HexEncoding.GetBytes(desFireCommand);
			return ExchangeDesFireNative(sendBuffer, expectedCardStatus);
		}

		public DesFireResponse ExchangeDesFireNative(byte[] sndBuffer)
		{
			return ExchangeDesFireNative(sndBuffer, null);
		}
		/// <summary>
		/// Exceptions from the exchange or from the status check are not caught here, but the
		/// finally block still restores the trace setting.
		/// </summary>
		public DesFireResponse ExchangeDesFireNative(byte[] sndBuffer, byte? expectedCardStatus)
		{
			try
			{
				SaveSCardTraceStatus();

				Trace.WriteLineIf(enableDesFireTrace,
					TELSALIA.Util.Hex.HexFormatting.Dump("--> DesFire Native: 0x", sndBuffer, sndBuffer.Length)
					);
				DesFireResponse desFireResponse;
				CmdApdu cmdApdu = new CmdApdu();
				cmdApdu.CLA = 0xFF;
				cmdApdu.INS = 0xDE;
				cmdApdu.P1 = 0x00;
				cmdApdu.P2 = 0x00;
				cmdApdu.Le = null;

				cmdApdu.Data = new byte[sndBuffer.Length];
				Array.Copy(sndBuffer, 0, cmdApdu.Data, 0, sndBuffer.Length);

				// The 256-byte receive buffer size goes in through recv_len, and the exchange
				// replaces it with the actual reply length.
				byte[] recBuffer = new byte[0x100];
				int recv_len = recBuffer.Length;
				// SEND
				pcscReader.Exchange(cmdApdu.GetBytes(), cmdApdu.GetBytes().Length, recBuffer, ref recv_len);
				// A non-empty reply becomes a DesFireResponse with code 0. If an expected card
				// status was given and differs from the reply's, a DesFireException is thrown
				// after tracing.
				if (recv_len > 0)
				{
					desFireResponse = new DesFireResponse(0, recBuffer, recv_len);
                    

					if (expectedCardStatus == null)
					{
						Trace.WriteLineIf(enableDesFireTrace, desFireResponse.ToString());
					}
					else
					{

						Trace.WriteLineIf(enableDesFireTrace,desFireResponse.ToString());

						if (desFireResponse.CardStatus != expectedCardStatus)
						{
							throw new DesFireException(enableDesFireTrace, 
								0,
								(byte)expectedCardStatus,
								desFireResponse.CardStatus);
						}
					}


				}
				else
				{
					// An empty reply produces a response with code 0xFFFF and no data, and throws
					// only when an expected status was supplied.
					desFireResponse = new DesFireResponse(0xFFFF, null, 0);


					Trace.WriteLineIf(enableDesFireTrace, 
						String.Format("<-- Error: No Card Response (the receive buffer length is 0")
						);
					if ( expectedCardStatus != null )
					{
						throw new DesFireException(enableDesFireTrace, 
							0xFFFF, 
							(byte)expectedCardStatus, 
							null);
					}

				}

				return desFireResponse;

			}
			finally
			{
				RestorSCardTraceStatus();
			}
		}

	}
}
