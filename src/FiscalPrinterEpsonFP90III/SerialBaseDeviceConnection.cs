using System;
using System.IO;
using FiscalPrinterEpsonFP90III.IO;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.IO.PortsRT;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Frame transport over an IPort: TcpRawPortExt for "raw://host[:port]", SerialPortExt for
    /// "COMn:baud,parity,bits,stop".
    /// Framing: the PC sends STX + ASCII command + ETX; the printer answers ACK when it took the
    /// frame (NAK when not), then STX + ASCII answer + ETX.
    /// </summary>
    public class SerialBaseDeviceConnection : BaseDeviceConnection
    {
        private readonly IPort port;

        public SerialBaseDeviceConnection(DevManager owner, string name, string portInit) : base(owner, name)
        {
            if (portInit.StartsWith("raw://", StringComparison.OrdinalIgnoreCase))
            {
                port = new TcpRawPortExt(portInit, 5000, name);
            }
            else
            {
                port = new SerialPortExt(portInit, name, SerialPort.Handshaking.None);
            }
        }

        public override bool IsOpen
        {
            get
            {
                return port.IsOpen();
            }
        }

        public override void Open()
        {
            port.OpenPort();
        }

        public override void Close()
        {
            port.ClosePort();
        }

        /// <summary>
        /// Sends one frame and returns the printer's answer without framing; null on NAK or timeout.
        /// </summary>
        public override void SendFrameNoCheck(string command, out string answ, int timeout, string comment)
        {
            answ = null;
            byte ack;
            char stx;
            string text;
            QUAVORIX.Debug.Trace.Trc("{0}->Tx: {1} ({2})", Name, command, comment);
            port.ClearBuffers();
            port.SendData(PortBase.cSTX + command + PortBase.cETX);
            if (!port.WaitFor(out ack, timeout, PortBase.ACK, PortBase.NAK) || ack == PortBase.NAK)
            {
                QUAVORIX.Debug.Trace.Trc("{0}->No answer (ACK/NAK)", Name);
                return;
            }
            if (port.WaitFor(out stx, timeout, PortBase.cSTX) && port.Read(out text, timeout, PortBase.cETX))
            {
                answ = text;
            }
            QUAVORIX.Debug.Trace.Trc("{0}->Rx: {1}", Name, answ);
        }

        /// <summary>
        /// Writes raw bytes, no framing.
        /// </summary>
        public void SendBuffer(byte[] buffer)
        {
            port.SendData(buffer);
        }

        /// <summary>
        /// Writes the bytes written to the stream (Length bytes, the length announced by 1099).
        /// </summary>
        public void SendBuffer(MemoryStream ms)
        {
            port.SendData(ms.ToArray());
        }
    }
}
