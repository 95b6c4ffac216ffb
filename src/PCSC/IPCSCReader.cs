/*
 * Declares the contract for a PC/SC reader: connection and card activation calls, plus many
 * Exchange overloads that send a command in one of three forms. The forms are a CmdApdu object, a
 * hex string, or raw bytes, and each returns the response in a matching form. Most overloads also
 * accept a nullable expectedSW1SW2 status word to check against.
 */
using System;
using Microsoft.Win32;


using TELSALIA.SCard;
using TELSALIA.ISO14443_Reader;
using TELSALIA.CryptoUtil;
using TELSALIA.Util.Hex;
using TELSALIA.DesFireUtil;
using TELSALIA.Apdu;

namespace TELSALIA.PCSC
{
	public interface IPCSCReader
	{
		#region zustand
        void ActivateCard();
        void Connect();
        void Connect(String szReader);
        void Disconnect();
        #endregion
        #region transmit
        /// <summary>
        /// Flag for automatic GET RESPONSE handling under the T=0 protocol, readable and settable
        /// by callers.
        /// </summary>
        bool T0SndAutoGetResponse { get; set; }
        RespApdu Exchange(CmdApdu cmdApdu);
        RespApdu Exchange(CmdApdu cmdApdu, ushort? expectedSW1SW2);
        byte[] Exchange(byte[] sendBuffer);
        void Exchange(byte[] sendBuffer,
            int sendLength,
            out byte[] responseBuffer,
            out int responseLength,
            ushort? expectedSW1SW2);
        RespApdu Exchange(string cmdApdu);
        RespApdu Exchange(string cmdApdu, ushort? expectedSW1SW2);
        byte[] Exchange(byte[] sendBuffer, ushort? expectedSW1SW2);
        /// <summary>
        /// Here the caller supplies the response buffer, and responseLength is passed by ref so it
        /// can carry a value both in and out.
        /// </summary>
        void Exchange(byte[] sendBuffer, int sendLength, byte[] responseBuffer, ref int responseLength, ushort? expectedSW1SW2);
        void Exchange(byte[] sendBuffer, int sendLength, byte[] responseBuffer, ref int responseLength);
        void Exchange(byte[] sendBuffer, int sendLength, out byte[] responseBuffer, out int responseLength);
        void Exchange(byte[] sendBuffer, out byte[] responseBuffer);
        void Exchange(byte[] sendBuffer, out byte[] responseBuffer, ushort? expectedSW1SW2);
        #endregion
    }
}
