/*
 * Event data that carries a single read-only connected flag, fixed once at construction.
 */
using System;

using TELSALIA.Util;
using TELSALIA.ISO14443_Reader;
using TELSALIA.Util.Hex;

namespace TELSALIA.SCard
{
	public class WinSCardConnectEventArgs : System.EventArgs
	{
    	private bool connected;
    	public bool Connected
    	{
			get { return connected; }
    	}
    
		public WinSCardConnectEventArgs(bool connected)
		{
            this.connected = connected;
        }
	}

}
