/*
 * Sends native DESFire commands as hex text or bytes; the tests expect a card status other than
 * the expected one to raise DesFireException.
 */
using System;

namespace TELSALIA.DesFireUtil
{
	public interface IExchangeDesFireNative
	{
		DesFireResponse ExchangeDesFireNative(string desFireCommand);
		DesFireResponse ExchangeDesFireNative(String desFireCommand, byte? expectedCardStatus);
		DesFireResponse ExchangeDesFireNative(byte[] sndBuffer);
		DesFireResponse ExchangeDesFireNative(byte[] sndBuffer, byte? expectedCardStatus);
	}
}
