/*
 * Thin P/Invoke wrapper over the PC/SC API. The static constructor points every winscard.dll
 * import at the library loaded for the running OS. A context is set up on first use. Connect
 * stores the card handle and protocol that Reconnect, GetAtr, Transmit and Disconnect then use,
 * and each native call goes through Check, which throws WinSCardException on a nonzero code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using TELSALIA.Util.Hex;

namespace TELSALIA.SCard
{
	// PC/SC: winscard.dll, or libpcsclite.so.1 whose DWORD is 8 bytes on 64-bit Linux: hence IntPtr.
	public class WinSCard
	{
		public const int SCARD_PROTOCOL_T0 = 1;
		public const int SCARD_PROTOCOL_T1 = 2;
		private const int SCARD_SCOPE_SYSTEM = 2;
		private const int SCARD_SHARE_SHARED = 2;
		private const int SCARD_LEAVE_CARD = 0;
		private const int SCARD_RESET_CARD = 1;

		/// <summary>
		/// Loaded when the class is first used; if the library is missing, the type initializer
		/// fails.
		/// </summary>
		private static readonly IntPtr library = NativeLibrary.Load(OperatingSystem.IsWindows() ? "winscard.dll" : "libpcsclite.so.1");

		[DllImport("winscard.dll")]
		private static extern int SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
		[DllImport("winscard.dll")]
		private static extern int SCardListReaders(IntPtr context, byte[] groups, byte[] readers, ref IntPtr readersLength);
		[DllImport("winscard.dll")]
		private static extern int SCardConnect(IntPtr context, string reader, IntPtr shareMode, IntPtr preferredProtocols, out IntPtr card, out IntPtr activeProtocol);
		[DllImport("winscard.dll")]
		private static extern int SCardReconnect(IntPtr card, IntPtr shareMode, IntPtr preferredProtocols, IntPtr initialization, out IntPtr activeProtocol);
		[DllImport("winscard.dll")]
		private static extern int SCardDisconnect(IntPtr card, IntPtr disposition);
		[DllImport("winscard.dll")]
		private static extern int SCardStatus(IntPtr card, byte[] readerName, ref IntPtr readerLength, out IntPtr state, out IntPtr protocol, byte[] atr, ref IntPtr atrLength);
		[DllImport("winscard.dll")]
		private static extern int SCardTransmit(IntPtr card, IntPtr sendPci, byte[] sendBuffer, IntPtr sendLength, IntPtr recvPci, byte[] recvBuffer, ref IntPtr recvLength);

		static WinSCard()
		{
			// Returning IntPtr.Zero for other names leaves them to the runtime's default lookup.
			NativeLibrary.SetDllImportResolver(typeof(WinSCard).Assembly, (name, assembly, path) => name == "winscard.dll" ? library : IntPtr.Zero);
		}

		private IntPtr context = IntPtr.Zero;
		private IntPtr card;

		public event EventHandler<WinSCardConnectEventArgs> ConnectEvent;
		public string ReaderName { get; private set; }
		public int ActiveProtocol { get; private set; }
		public bool TraceSCard { get; set; }

		private static void Check(int ret)
		{
			if (ret != 0)
			{
				throw new WinSCardException(ret);
			}
		}

		/// <summary>
		/// Created once and reused by every later call on this object.
		/// </summary>
		private IntPtr Context()
		{
			if (context == IntPtr.Zero)
			{
				Check(SCardEstablishContext((IntPtr)SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out context));
			}
			return context;
		}

		public string[] ListReaders()
		{
			// Reader names come back NUL-separated; length is the count written, and
			// RemoveEmptyEntries drops the terminators.
			byte[] readers = new byte[4096];
			IntPtr length = (IntPtr)readers.Length;
			Check(SCardListReaders(Context(), null, readers, ref length));
			return Encoding.UTF8.GetString(readers, 0, (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
		}

		public void Connect(string readerName)
		{
			IntPtr protocol;
			// Shared mode, T=0 or T=1; the new card handle replaces any earlier one.
			Check(SCardConnect(Context(), readerName, (IntPtr)SCARD_SHARE_SHARED, (IntPtr)(SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1), out card, out protocol));
			ActiveProtocol = (int)protocol;
			ReaderName = readerName;
			// Raised with true only after the handle and name are set; Disconnect raises false.
			ConnectEvent?.Invoke(this, new WinSCardConnectEventArgs(true));
		}

		public void Reconnect()
		{
			IntPtr protocol;
			// SCARD_RESET_CARD resets the card but keeps the handle; the protocol is read again
			// since it may change.
			Check(SCardReconnect(card, (IntPtr)SCARD_SHARE_SHARED, (IntPtr)(SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1), (IntPtr)SCARD_RESET_CARD, out protocol));
			ActiveProtocol = (int)protocol;
		}

		public byte[] GetAtr()
		{
			// A zero reader length with a null buffer skips the reader name; the 36-byte ATR
			// buffer is trimmed to the returned length.
			IntPtr readerLength = IntPtr.Zero, state, protocol, atrLength = (IntPtr)36;
			byte[] atr = new byte[36];
			Check(SCardStatus(card, null, ref readerLength, out state, out protocol, atr, ref atrLength));
			Array.Resize(ref atr, (int)atrLength);
			return atr;
		}

		public void Transmit(byte[] sendBuffer, int sendLength, byte[] recvBuffer, ref int recvLength)
		{
			Trace.WriteLineIf(TraceSCard, HexFormatting.Dump("--> APDU: 0x", sendBuffer, sendLength));
			// The send PCI is the library's exported T=0 or T=1 structure, matched to
			// ActiveProtocol.
			IntPtr pci = NativeLibrary.GetExport(library, ActiveProtocol == SCARD_PROTOCOL_T0 ? "g_rgSCardT0Pci" : "g_rgSCardT1Pci");
			// Goes in as the buffer capacity and comes back as the received count.
			IntPtr length = (IntPtr)recvLength;
			Check(SCardTransmit(card, pci, sendBuffer, (IntPtr)sendLength, IntPtr.Zero, recvBuffer, ref length));
			recvLength = (int)length;
			Trace.WriteLineIf(TraceSCard, HexFormatting.Dump("<-- APDU: 0x", recvBuffer, recvLength));
		}

		public void Disconnect()
		{
			Check(SCardDisconnect(card, (IntPtr)SCARD_LEAVE_CARD));
			ConnectEvent?.Invoke(this, new WinSCardConnectEventArgs(false));
		}
	}
}
