// Stand-in for the cards in the vpcd readers of stubs/start.sh. vpcd message: 2-byte big-endian length, then
// a control byte (00 off, 01 on, 02 reset, 04 ATR) or an APDU.
using System.Net.Sockets;
using System.Security.Cryptography;
using static System.Convert;

Card[] cards = [new UltralightC(), new DesFire(), new Classic(), new Classic(), new Ultralight("03", 64), new Classic(), new ContactT0()];
for (int i = 0; i < cards.Length; i++)
{
	int port = 35963 + 2 * i;
	Card card = cards[i];
	new Thread(() => Play(port, card)).Start();
}

static void Play(int port, Card card)
{
	while (true)
	{
		try
		{
			using var client = new TcpClient("127.0.0.1", port);
			var stream = client.GetStream();
			var length = new byte[2];
			while (true)
			{
				stream.ReadExactly(length);
				var message = new byte[length[0] << 8 | length[1]];
				stream.ReadExactly(message);
				byte[] answer = message.Length > 1 ? card.Answer(message) : message[0] == 4 ? card.Atr : null;
				if (answer == null) card.Reset();
				else stream.Write([(byte)(answer.Length >> 8), (byte)answer.Length, .. answer]);
				if (answer == card.Atr) Console.WriteLine($"ATR {port}");
			}
		}
		catch (Exception) { Thread.Sleep(300); }
	}
}

abstract class Card(string atr)
{
	public static readonly byte[] Ok = [0x90, 0x00], NoCommand = [0x6D, 0x00];
	public readonly byte[] Atr = FromHexString(atr);
	public virtual void Reset() { }
	public abstract byte[] Answer(byte[] apdu);
}

// MIFARE Classic 1K: key A FFFFFFFFFFFF, key B B0B1B2B3B4 sector; block 4 text, block 5 the value 1000.
class Classic : Card
{
	readonly byte[] memory = new byte[1024];
	byte[] key = [];
	int openSector = -1;

	public Classic() : base("3B8F8001804F0CA000000306030001000000006A")
	{
		for (int sector = 0; sector < 16; sector++)
			FromHexString("FFFFFFFFFFFFFF078069B0B1B2B3B4" + sector.ToString("X2")).CopyTo(memory, sector * 64 + 48);
		"TELSALIA block 4"u8.ToArray().CopyTo(memory, 64);
		FromHexString("E803000017FCFFFFE803000005FA05FA").CopyTo(memory, 80);
	}

	public override void Reset() => openSector = -1;

	public override byte[] Answer(byte[] a)
	{
		switch (a[0] << 8 | a[1])
		{
			case 0xFF82:
				key = a[5..11];
				return Ok;
			case 0xFF86:
				int block = a[7];
				bool right = memory.AsSpan(block / 4 * 64 + 48 + (a[8] == 0x60 ? 0 : 10), 6).SequenceEqual(key);
				openSector = right ? block / 4 : -1;
				return right ? Ok : [0x63, 0x00];
			case 0xFFB0:
				return a[3] / 4 == openSector ? [.. memory.AsSpan(a[3] * 16, 16), .. Ok] : [0x69, 0x82];
		}
		return NoCommand;
	}
}

// MIFARE Ultralight: byte i holds i; a read gives Le bytes from the 4-byte page on.
class Ultralight(string name, int size) : Card("3B8F8001804F0CA0000003060300" + name + "00000000" + (0x6B ^ FromHexString(name)[0]).ToString("X2"))
{
	public override byte[] Answer(byte[] a)
	{
		if (a[0] != 0xFF || a[1] != 0xB0) return NoCommand;
		return [.. Enumerable.Range(a[3] * 4, a[4]).Select(i => (byte)(i % size)), .. Ok];
	}
}

// MIFARE Ultralight C: raw frames in FF CC 00 00 Lc AE 05 01 08 00 len frame 00; key "TELSALIA-ULC-KEY".
class UltralightC() : Ultralight("3A", 192)
{
	readonly TripleDES des = TripleDES.Create();
	byte[] rndB = [], ekRndB = [];

	public override void Reset() => rndB = [];

	public override byte[] Answer(byte[] a)
	{
		if (a[0] != 0xFF || a[1] != 0xCC) return base.Answer(a);
		byte[] frame = a[11..(11 + a[10])], reply = [];
		des.Key = "TELSALIA-ULC-KEYTELSALIA"u8.ToArray();
		if (frame is [0x1A, 0x00])
		{
			rndB = RandomNumberGenerator.GetBytes(8);
			ekRndB = des.EncryptCbc(rndB, new byte[8], PaddingMode.None);
			reply = [0xAF, .. ekRndB];
		}
		else if (frame is [0xAF, ..] && frame.Length == 17 && rndB.Length == 8)
		{
			byte[] rndARndB = des.DecryptCbc(frame[1..], ekRndB, PaddingMode.None);
			if (rndARndB[8..].SequenceEqual([.. rndB[1..], rndB[0]]))
				reply = [0x00, .. des.EncryptCbc((byte[])[.. rndARndB[1..8], rndARndB[0]], frame[9..], PaddingMode.None)];
			rndB = [];
		}
		return [.. a[5..11], .. reply, .. Ok];
	}
}

// MIFARE DESFire, native commands in FF DE 00 00 Lc: GetVersion (60 AF AF), GetApplicationIDs (6A).
class DesFire() : Card("3B8180018080")
{
	int versionPart;

	public override void Reset() => versionPart = 0;

	public override byte[] Answer(byte[] a)
	{
		if (a[0] != 0xFF || a[1] != 0xDE) return NoCommand;
		versionPart = a[5] == 0x60 ? 1 : a[5] == 0xAF && versionPart > 0 ? versionPart + 1 : 0;
		return FromHexString(versionPart switch
		{
			1 => "AF04010101001805",
			2 => "AF04010101041805",
			3 => "000452617A3B2180BA344D29104516",
			_ => a[5] == 0x6A ? "00010000020000" : "1C",
		});
	}
}

// T=0 card: SELECT answers 61 xx, then GET RESPONSE the FCI (6F 84 AID) and 90 00.
class ContactT0() : Card("3B021450")
{
	byte[] fci = [];

	public override byte[] Answer(byte[] a)
	{
		if (a is [0x00, 0xA4, 0x04, 0x00, ..])
		{
			fci = [0x6F, (byte)(a[4] + 2), 0x84, .. a[4..(5 + a[4])]];
			return [0x61, (byte)fci.Length];
		}
		return a is [0x00, 0xC0, 0x00, 0x00, _] && fci.Length > 0 ? [.. fci[..Math.Min(a[4], fci.Length)], .. Ok] : NoCommand;
	}
}
