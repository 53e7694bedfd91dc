/*
 * Holds only a settable read timeout; nothing here opens, reads or sends on a port.
 */
using System.Net.Sockets;

using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.DeviceManager;
using QUAVORIX.Debug;

namespace QUAVORIX.FrontEnd.IO.PortsRT
{
	public class BluetoothPort
	{
		public int ReadTimeout { get; set; }
	}
}
