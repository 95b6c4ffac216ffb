/*
 * Sends MIFARE commands through the owning PCSCReader. Authenticate and Read build PC/SC
 * storage-card APDUs and go through Run. Run sets the SCard trace flag to EnableApduTrace for the
 * call, restores it after, and maps the outcome to 0, to -1 for a wrong status word, or to the
 * PC/SC error code. Ultralight C authentication trades raw frames via ExchangeRawFrame and checks
 * the 3DES challenge itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using TELSALIA.SCard;
using TELSALIA.ISO14443_Reader;
using TELSALIA.CryptoUtil;
using TELSALIA.Apdu;
using TELSALIA.Util.Hex;

namespace TELSALIA.PCSC
{
	public partial class PCSCReader
	{
		// MIFARE commands in the PC/SC Part 3 form; the reader drivers override their own ways.
		public class MifareClassicUL : IMifareUltraLight, IMifareUltraLightC
		{
			private PCSCReader pcscReader = null;
			/// <summary>
			/// A stack, so nested saves restore in reverse order.
			/// </summary>
			private Stack<bool> traceSCardStatus = new Stack<bool>();

			protected bool enableReaderTrace = true;
			public bool EnableTrace
			{
				get { return enableReaderTrace; }
				set { enableReaderTrace = value; }
			}

			public bool EnableApduTrace { get; set; }

			public MifareClassicUL(PCSCReader pcscReader)
			{
				this.pcscReader = pcscReader;
			}

			protected void SaveSCardTraceStatus()
			{
				traceSCardStatus.Push(pcscReader.SCard.TraceSCard);
				pcscReader.SCard.TraceSCard = EnableApduTrace;
			}

			protected void RestorSCardTraceStatus()
			{
				pcscReader.SCard.TraceSCard = traceSCardStatus.Pop();
			}

			/// <summary>
			/// The base form ignores mfKeyType and uses reader key slot 0, the slot Authenticate
			/// names; Lc is 06, so keys must be six bytes.
			/// </summary>
			protected virtual string GetMifareClassicCmdApduLoadKeys(byte[] key, MFKeyType mfKeyType)
			{
				return "FF 82 00 00 06" + HexFormatting.ToHexString(key);
			}

			// Loads the key, then General Authenticate: 0, -1 when refused, else the PC/SC status.
			public int Authenticate(byte block, byte[] key, MFKeyType mfKeyType)
			{
				return Run(String.Format("--> Authenticate MIFARE Block = {0} {1}", block, mfKeyType), () =>
				{
					pcscReader.Exchange(GetMifareClassicCmdApduLoadKeys(key, mfKeyType), (ushort)SW1SW2_CODE.NO_ERROR_9000);
					// Data: version 01, block MSB 00, block, key type, slot 00; block 9 with key B
					// gives 01 00 09 61 00.
					pcscReader.Exchange(String.Format("FF 86 00 00 05 01 00 {0:X2} {1:X2} 00", block,
						MFKeyType.MF_KEYA == mfKeyType ? 0x60 : 0x61), (ushort)SW1SW2_CODE.NO_ERROR_9000);
				});
			}

			public virtual int Read(byte block, out byte[] data)
			{
				byte[] read = null;
				int ret = Run(String.Format("--> Read MIFARE Block = {0}", block), () =>
				{
					// Le 10 asks for 16 bytes; on failure read stays null, so data comes back
					// null.
					read = pcscReader.Exchange(String.Format("FF B0 00 {0:X2} 10", block), (ushort)SW1SW2_CODE.NO_ERROR_9000).Data;
					Trace.WriteLineIf(enableReaderTrace, "<-- Card Data 0x" + HexFormatting.DumpHex(read));
				});
				data = read;
				return ret;
			}

			/// <summary>
			/// Other exception types propagate, after finally restores the trace flag.
			/// </summary>
			private int Run(string trace, Action exchange)
			{
				try
				{
					SaveSCardTraceStatus();
					Trace.WriteLineIf(enableReaderTrace, trace);
					exchange();
					return 0;
				}
				catch (ApduException apduEx)
				{
					Trace.WriteLineIf(enableReaderTrace, String.Format("<-- {0}", apduEx.Message));
					return -1;
				}
				catch (WinSCardException ex)
				{
					Trace.WriteLineIf(enableReaderTrace, String.Format("<-- {0}", ex.Message));
					return ex.Status;
				}
				finally
				{
					RestorSCardTraceStatus();
				}
			}

			/// <summary>
			/// This base fails with -1, so Ultralight C authentication needs a driver overriding
			/// it.
			/// </summary>
			protected virtual int ExchangeRawFrame(byte[] cmdData, int cmdLength, out byte[] respData, out int respLength)
			{
				respData = null;
				respLength = 0;
				return -1;
			}

			// 1A 00 gets AF ek(RndB); AF ek(RndA RndB') gets 00 ek(RndA'); ' rotates left by a byte.
			public int AuthenticateUltraLightC(byte[] key)
			{
				byte[] resp;
				int respLength;
				// Skips Run, so the SCard trace flag stays as the caller set it.
				Trace.WriteLineIf(enableReaderTrace, "--> Authenticate MIFARE Ultralight C");
				if (ExchangeRawFrame(new byte[] { 0x1A, 0x00 }, 2, out resp, out respLength) != 0 || respLength != 9 || resp[0] != 0xAF)
				{
					return -1;
				}
				byte[] ekRndB = resp.Skip(1).ToArray();
				// CBC with a zero IV decrypts the card's first block.
				byte[] rndB = TripleDesCbc.Transform(false, key, new byte[8], ekRndB);
				byte[] rndA = RandomNumberGenerator.GetBytes(8);
				// IV ekRndB continues the CBC chain; RndB rotates left, so 01..08 becomes 02..08
				// 01.
				byte[] ekRndARndB = TripleDesCbc.Transform(true, key, ekRndB, rndA.Concat(rndB.Skip(1)).Append(rndB[0]).ToArray());
				if (ExchangeRawFrame(new byte[] { 0xAF }.Concat(ekRndARndB).ToArray(), 17, out resp, out respLength) != 0 || respLength != 9 || resp[0] != 0x00)
				{
					return -1;
				}
				// The IV is the last block sent, bytes 8 to 15 of ekRndARndB.
				byte[] rndA2 = TripleDesCbc.Transform(false, key, ekRndARndB.Skip(8).ToArray(), resp.Skip(1).ToArray());
				return rndA2.SequenceEqual(rndA.Skip(1).Append(rndA[0])) ? 0 : -1;
			}
		}
	}
}
