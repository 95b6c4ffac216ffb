/*
 * xUnit tests that drive PCSCReader end to end by reader name, each reader holding a card. They
 * cover driver selection and connect events, card reset, status checks and T=0 GET RESPONSE,
 * Classic key authentication, Ultralight reads, Ultralight C raw-frame authentication and native
 * DESFire status checks.
 */
using System.Collections.Generic;
using System.Text;
using TELSALIA.Apdu;
using TELSALIA.DesFireUtil;
using TELSALIA.ISO14443_Reader;
using TELSALIA.PCSC;
using TELSALIA.Util.Hex;
using Xunit;

namespace TELSALIA.Tests
{
	// Runs against the stand-in readers and cards that stubs/start.sh starts.
	public class ReaderTests
	{
		private static readonly byte[] KeyA = HexEncoding.GetBytes("FFFFFFFFFFFF");

		private static PCSCReader Connect(string readerName)
		{
			PCSCReader reader = new PCSCReader();
			// The full reader name is the given name followed by " 00 00".
			reader.Connect(readerName + " 00 00");
			return reader;
		}

		[Theory]
		[InlineData("SCM Microsystems Inc. SCL011 Contactless Reader", "PCSC_SCM_MifareClassic")]
		[InlineData("ACS ACR122U PICC Interface", "PCSC_ACS_ACR1xx")]
		[InlineData("NXP NFC CARD READER", "PCSC_NXP_PN533")]
		[InlineData("Generic Contact Reader", "MifareClassicUL")]
		public void ConnectPicksTheReadersDriverAndRaisesTheEvent(string readerName, string driver)
		{
			PCSCReader reader = new PCSCReader();
			List<bool> connected = new List<bool>();
			reader.SCard.ConnectEvent += (sender, e) => connected.Add(e.Connected);
			reader.Connect(readerName + " 00 00");
			Assert.Equal(driver, reader.Mifare.GetType().Name);
			reader.Disconnect();
			// Connect must raise true and Disconnect false, in that order.
			Assert.Equal(new[] { true, false }, connected);
		}

		[Fact]
		public void ActivateCardResetsTheCard()
		{
			PCSCReader reader = Connect("ACS ACR122U PICC Interface");
			Assert.Equal(0, reader.Mifare.Authenticate(4, KeyA, MFKeyType.MF_KEYA));
			// The reset drops the authentication, so the Read gets -1.
			reader.ActivateCard();
			Assert.Equal(PCSCReader.CLESS_CARD_TYPE.MIFARE_CLASSIC_1K, reader.ClessCardType);
			byte[] data;
			Assert.Equal(-1, reader.Mifare.Read(4, out data));
		}

		[Fact]
		public void ExchangeChecksTheStatusWordAndGetsTheT0Response()
		{
			PCSCReader reader = Connect("Generic Contact Reader");
			// A storage-card read on the contact card gets 6D00, which the exception carries.
			Assert.Equal(0x6D00, Assert.Throws<ApduException>(() => reader.Exchange("FF B0 00 04 10", 0x9000)).ResponseSW1SW2);
			// Without the auto flag the bare 61 09 comes back; 09 is the FCI length: 6F 07 84 05
			// plus the 5-byte AID.
			Assert.Equal(new byte[] { 0x61, 0x09 }, reader.Exchange(HexEncoding.GetBytes("00A4040005A000000003")));
			reader.T0SndAutoGetResponse = true;
			// CLA and P2 default to 0 and Le is null, so this sends 00 A4 04 00 05 A0 00 00 00 03.
			CmdApdu select = new CmdApdu { INS = 0xA4, P1 = 0x04, Data = HexEncoding.GetBytes("A000000003") };
			Assert.Equal("6F078405A000000003", HexFormatting.ToHexString(reader.Exchange(select, 0x9000).Data));
		}

		[Theory]
		[InlineData("SCM Microsystems Inc. SCL011 Contactless Reader")]
		[InlineData("ACS ACR122U PICC Interface")]
		public void ClassicAuthenticatesWithKeyAOrBAndReads(string readerName)
		{
			PCSCReader reader = Connect(readerName);
			byte[] data;
			Assert.Equal(0, reader.Mifare.Authenticate(4, KeyA, MFKeyType.MF_KEYA));
			Assert.Equal(0, reader.Mifare.Read(4, out data));
			Assert.Equal("TELSALIA block 4", Encoding.ASCII.GetString(data));
			// Block 9 is in sector 2, whose key B ends in 02.
			Assert.Equal(0, reader.Mifare.Authenticate(9, HexEncoding.GetBytes("B0B1B2B3B402"), MFKeyType.MF_KEYB));
			Assert.Equal(-1, reader.Mifare.Authenticate(4, HexEncoding.GetBytes("B0B1B2B3B401"), MFKeyType.MF_KEYA));
			// After the refused authentication, block 4 is no longer readable.
			Assert.Equal(-1, reader.Mifare.Read(4, out data));
		}

		[Fact]
		public void UltralightReadsOnePageOnAcs()
		{
			byte[] data;
			Assert.Equal(0, Connect("ACS ACR1252 Dual Reader PICC").Mifare.Read(4, out data));
			// One 4-byte page: page 4 starts at byte 16, 0x10, though the base Read asks for 16
			// bytes.
			Assert.Equal(new byte[] { 0x10, 0x11, 0x12, 0x13 }, data);
		}

		[Fact]
		public void UltralightCOnTheFirstReaderAuthenticatesThroughRawFrames()
		{
			PCSCReader reader = new PCSCReader();
			reader.Connect();
			Assert.Equal(PCSCReader.CLESS_CARD_TYPE.MIFARE_ULTRALIGHT_C, reader.ClessCardType);
			reader.SCard.TraceSCard = true;
			byte[] key = Encoding.ASCII.GetBytes("TELSALIA-ULC-KEY");
			Assert.Equal(0, reader.Mifare.AuthenticateUltraLightC(key));
			// AuthenticateUltraLightC must leave the trace flag as the test set it.
			Assert.True(reader.SCard.TraceSCard);
			Assert.Equal(-1, reader.Mifare.AuthenticateUltraLightC(Encoding.ASCII.GetBytes("TELSALIA-ULC-BAD")));
			Assert.Equal(-1, Connect("NXP NFC CARD READER").Mifare.AuthenticateUltraLightC(key));
		}

		[Fact]
		public void DesFireNativeExchangeChecksTheCardStatus()
		{
			// The cast needs that reader's driver to implement IExchangeDesFireNative.
			IExchangeDesFireNative desFire = (IExchangeDesFireNative)Connect("SCM Microsystems Inc. SDI011G Contactless Reader").Mifare;
			// The first GetVersion part carries status AF plus 7 data bytes.
			Assert.Equal(7, desFire.ExchangeDesFireNative("60", 0xAF).Data.Length);
			Assert.Equal(0xAF, desFire.ExchangeDesFireNative(new byte[] { 0xAF }).CardStatus);
			// The third part ends with status 00, not AF, so the call throws.
			Assert.Throws<DesFireException>(() => desFire.ExchangeDesFireNative("AF", 0xAF));
		}
	}
}
