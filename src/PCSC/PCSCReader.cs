/*
 * Front end over WinSCard. Connect opens the reader, reads the card type from the ATR and then
 * creates the MIFARE driver, which receives this reader and sends its commands back through
 * Exchange. Every Exchange overload funnels into the buffer-and-length one. That one transmits,
 * can fetch a T=0 response with GET RESPONSE, and throws ApduException when the status word isn't
 * the expected one.
 */
using System;
using TELSALIA.SCard;
using TELSALIA.Util.Hex;
using TELSALIA.Apdu;

namespace TELSALIA.PCSC
{
	// Connects, learns the card type from the ATR and picks the reader's MIFARE driver.
	public partial class PCSCReader : IPCSCReader
	{
		public enum CLESS_CARD_TYPE
		{
			UNKNOWN,
			MIFARE_CLASSIC_1K,
			MIFARE_ULTRALIGHT,
			MIFARE_ULTRALIGHT_C
		}

		public WinSCard SCard { get; } = new WinSCard();
		public CLESS_CARD_TYPE ClessCardType { get; private set; }
		public MifareClassicUL Mifare { get; private set; }
		/// <summary>
		/// When set on a T=0 link, a bare 61 xx reply is followed up automatically with GET
		/// RESPONSE.
		/// </summary>
		public bool T0SndAutoGetResponse { get; set; }

		public void Connect()
		{
			// Takes the first listed reader; an empty reader list makes the index throw.
			Connect(SCard.ListReaders()[0]);
		}

		public void Connect(String szReader)
		{
			SCard.Connect(szReader);
			ReadCardType();
			// Runs after ReadCardType, so ClessCardType and SCard.ReaderName are set when the
			// factory gets this reader.
			Mifare = MifareClassicULFactory.createMifareClassicUL(this);
		}

		public void ActivateCard()
		{
			// The reconnect resets the card; the Mifare driver picked at Connect is kept.
			SCard.Reconnect();
			ReadCardType();
		}

		public void Disconnect()
		{
			SCard.Disconnect();
		}

		// PC/SC Part 3 storage-card ATR: 3B 8F 80 01 80 4F 0C, RID A0 00 00 03 06, standard, card name.
		private void ReadCardType()
		{
			string atr = HexFormatting.ToHexString(SCard.GetAtr());
			ClessCardType = CLESS_CARD_TYPE.UNKNOWN;
			// The length check guards Substring; for example, an ATR text with 0001 at characters
			// 26 to 29 maps to Classic 1K.
			if (atr.StartsWith("3B8F8001804F0CA000000306") && atr.Length >= 30)
			{
				switch (atr.Substring(26, 4))
				{
					case "0001": ClessCardType = CLESS_CARD_TYPE.MIFARE_CLASSIC_1K; break;
					case "0003": ClessCardType = CLESS_CARD_TYPE.MIFARE_ULTRALIGHT; break;
					case "003A": ClessCardType = CLESS_CARD_TYPE.MIFARE_ULTRALIGHT_C; break;
				}
			}
		}

		public void Exchange(byte[] sendBuffer, int sendLength, byte[] responseBuffer, ref int responseLength, ushort? expectedSW1SW2)
		{
			// Transmit overwrites responseLength with the received count, so the buffer capacity
			// is kept for the follow-up.
			int capacity = responseLength;
			SCard.Transmit(sendBuffer, sendLength, responseBuffer, ref responseLength);
			if (T0SndAutoGetResponse && SCard.ActiveProtocol == WinSCard.SCARD_PROTOCOL_T0
				&& responseLength == 2 && responseBuffer[0] == 0x61)
			{
				responseLength = capacity;
				// GET RESPONSE asks for SW2 bytes; for example, 61 09 sends 00 C0 00 00 09 and
				// overwrites the buffer with the real reply.
				SCard.Transmit(new byte[] { 0x00, 0xC0, 0x00, 0x00, responseBuffer[1] }, 5, responseBuffer, ref responseLength);
			}
			// Under two bytes gives -1, which never matches an expected status word, so a checking
			// caller throws.
			int sw1sw2 = responseLength < 2 ? -1 : responseBuffer[responseLength - 2] << 8 | responseBuffer[responseLength - 1];
			if (expectedSW1SW2 != null && sw1sw2 != expectedSW1SW2)
			{
				throw new ApduException(sw1sw2, (ushort)expectedSW1SW2);
			}
		}

		public void Exchange(byte[] sendBuffer, int sendLength, out byte[] responseBuffer, out int responseLength, ushort? expectedSW1SW2)
		{
			// 258 bytes: up to 256 data bytes plus SW1 SW2; the array is then trimmed to the
			// received length.
			responseBuffer = new byte[258];
			responseLength = responseBuffer.Length;
			Exchange(sendBuffer, sendLength, responseBuffer, ref responseLength, expectedSW1SW2);
			Array.Resize(ref responseBuffer, responseLength);
		}

		public void Exchange(byte[] sendBuffer, int sendLength, byte[] responseBuffer, ref int responseLength)
		{
			Exchange(sendBuffer, sendLength, responseBuffer, ref responseLength, null);
		}

		public void Exchange(byte[] sendBuffer, int sendLength, out byte[] responseBuffer, out int responseLength)
		{
			Exchange(sendBuffer, sendLength, out responseBuffer, out responseLength, null);
		}

		public void Exchange(byte[] sendBuffer, out byte[] responseBuffer, ushort? expectedSW1SW2)
		{
			int responseLength;
			Exchange(sendBuffer, sendBuffer.Length, out responseBuffer, out responseLength, expectedSW1SW2);
		}

		public void Exchange(byte[] sendBuffer, out byte[] responseBuffer)
		{
			Exchange(sendBuffer, out responseBuffer, null);
		}

		public byte[] Exchange(byte[] sendBuffer, ushort? expectedSW1SW2)
		{
			byte[] responseBuffer;
			Exchange(sendBuffer, out responseBuffer, expectedSW1SW2);
			return responseBuffer;
		}

		public byte[] Exchange(byte[] sendBuffer)
		{
			return Exchange(sendBuffer, (ushort?)null);
		}

		public RespApdu Exchange(CmdApdu cmdApdu, ushort? expectedSW1SW2)
		{
			return new RespApdu(Exchange(cmdApdu.GetBytes(), expectedSW1SW2));
		}

		public RespApdu Exchange(CmdApdu cmdApdu)
		{
			return Exchange(cmdApdu, null);
		}

		public RespApdu Exchange(string cmdApdu, ushort? expectedSW1SW2)
		{
			return new RespApdu(Exchange(HexEncoding.GetBytes(cmdApdu), expectedSW1SW2));
		}

		public RespApdu Exchange(string cmdApdu)
		{
			return Exchange(cmdApdu, null);
		}
	}
}
