/*
 * Abstracts a port so that serial and TCP transports are driven alike. It covers open and close,
 * buffer clearing, timed byte and char reads, reads up to a terminator, waiting for given values,
 * and sending chars, strings or bytes.
 */
using System.IO.Ports;
using System.Net.Sockets;

namespace FiscalPrinterEpsonFP90III.IO
{
	public interface IPort
	{
		void ClearBuffers();

		void ClosePort();

		bool OpenPort();

		bool IsOpen();

		bool Read(out byte byteRead);

		bool Read(out char charRead);

		bool Read(out char charRead, int msTimeout);

		bool Read(out byte byteRead, int msTimeout);

		bool Read(out string stringRead, int timeout, params char[] terminators);

		bool ReadEx(out string stringRead, int timeout, params char[] terminators);

		/// <summary>
		/// Lets callers test support before calling ReadAll; the serial implementation returns
		/// false here and throws from ReadAll.
		/// </summary>
		bool SupportReadAllMethod();

		bool ReadAll(out byte[] byteRead, int msTimeout);

		bool WaitFor(out byte byteRead, int timeout, params byte[] bytes);

		bool WaitFor(out char charRead, int timeout, params char[] chars);

		bool SendData(char data);

		bool SendData(string data);

		bool SendData(byte[] data);
	}
}
