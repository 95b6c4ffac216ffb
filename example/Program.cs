// Arguments: [reader name] [block or page, default 4] [MIFARE Classic key A, default FFFFFFFFFFFF]
using System;
using System.Diagnostics;
using TELSALIA.PCSC;
using TELSALIA.ISO14443_Reader;
using TELSALIA.Util.Hex;

Trace.Listeners.Add(new ConsoleTraceListener());
PCSCReader reader = new PCSCReader();
if (args.Length > 0)
{
	reader.Connect(args[0]);
}
else
{
	reader.Connect();
}
reader.Mifare.EnableApduTrace = true;
Console.WriteLine("{0}: {1}, {2}", reader.SCard.ReaderName, reader.Mifare.GetType().Name, reader.ClessCardType);
// byte.Parse throws on text that is not a number from 0 to 255.
byte block = args.Length > 1 ? byte.Parse(args[1]) : (byte)4;
if (reader.ClessCardType == PCSCReader.CLESS_CARD_TYPE.MIFARE_CLASSIC_1K)
{
	// Only Classic 1K cards are authenticated first; for other card types the Read goes straight
	// to the block.
	reader.Mifare.Authenticate(block, HexEncoding.GetBytes(args.Length > 2 ? args[2] : "FFFFFFFFFFFF"), MFKeyType.MF_KEYA);
}
byte[] data;
// Prints the Read status (0, -1 or a PC/SC error code), not the block data.
Console.WriteLine("Read: {0}", reader.Mifare.Read(block, out data));
reader.Disconnect();
