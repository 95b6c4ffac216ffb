/*
 * Chooses the reader-specific MifareClassicUL subclass by matching substrings of the PC/SC reader
 * name, falling back to the base implementation when no pattern matches.
 */
using System;
using TELSALIA.Apdu;
using TELSALIA.SCard;
using TELSALIA.ISO14443_Reader;


namespace TELSALIA.PCSC
{
	class MifareClassicULFactory
	{
		public static PCSCReader.MifareClassicUL createMifareClassicUL(PCSCReader reader)
		{
			PCSCReader.MifareClassicUL mifareClassicUL = null;
	
			// The SDI010 and SDI011G names also contain "SCM Microsystems", so this test must come
			// before the generic SCM branch; otherwise those readers would get
			// PCSC_SCM_MifareClassic.
			if (reader.SCard.ReaderName.Contains("SCM Microsystems Inc. SDI010 Contactless Reader")
				|| reader.SCard.ReaderName.Contains("SCM Microsystems Inc. SDI011G Contactless Reader"))
			{
				mifareClassicUL = new PCSC_SCM_SDI01X(reader);
			}
			else if (reader.SCard.ReaderName.Contains("SCM Microsystems"))	
			{
				mifareClassicUL = new PCSC_SCM_MifareClassic(reader);
			}
			else if ( reader.SCard.ReaderName.Contains("ACS ACR1"))
			{
				mifareClassicUL = new PCSC_ACS_ACR1xx(reader);
			}
			else if ( reader.SCard.ReaderName.Contains("NXP NFC CARD READER"))
			{
				mifareClassicUL = new PCSC_NXP_PN533(reader);
			}
			else
			{
				mifareClassicUL = new PCSCReader.MifareClassicUL(reader);
			}

			
			return mifareClassicUL;

		}


	}
}
