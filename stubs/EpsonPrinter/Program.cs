// Stand-in for the Epson FP-90III printer: command line, raw TCP frame port and FPMate HTTP port, journal on standard output.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace EpsonPrinter
{
	static class Program
	{
		const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
		const string Usage = "usage: EpsonPrinter.exe [--raw PORT] [--http PORT] [--model XX] [--rt I|E|P|M|S|none] [--fw NN.NN] [--mf N.NNN] [--build NNNN]"
			+ " [--serial NNNNNN] [--z CLOSINGS] [--ej 0|1|2] [--nwp 0|1] [--drift CLOCK_MINUTES] [--fail CODE:ERR|none|=ANSWER[:TIMES]]...";
		static readonly Printer printer = new Printer();
		static readonly object sync = new object();

		static int Main(string[] args)
		{
			int raw = 0, http = 0;
			try
			{
				for (int i = 0; i < args.Length; i++)
				{
					string v = args[++i];
					switch (args[i - 1])
					{
						case "--raw": raw = int.Parse(v); break;
						case "--http": http = int.Parse(v); break;
						case "--model": printer.ModelCode = v; break;
						case "--rt": printer.RtType = v == "none" ? "" : v; break;
						case "--fw": printer.SfRelease = v; break;
						case "--mf": printer.MfRelease = v; break;
						case "--build": printer.Build = v; break;
						case "--serial": printer.Serial = v; break;
						case "--z": printer.Closings = int.Parse(v); break;
						case "--ej": printer.EjState = v[0]; break;
						case "--nwp": printer.NonWorkingPeriod = int.Parse(v); break;
						case "--drift": printer.ClockOffset = TimeSpan.FromMinutes(int.Parse(v)); break;
						case "--fail":
							string[] p = v.Split(':');
							printer.Fails.Add(new Fail { Key = p[0], Code = p[1], Times = p.Length > 2 ? int.Parse(p[2]) : -1 });
							break;
						default: throw new ArgumentException(args[i - 1]);
					}
				}
				if (raw == 0 && http == 0)
				{
					throw new ArgumentException("no port");
				}
			}
			catch (Exception)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			if (raw > 0)
			{
				// Listens on loopback only, unlike the printer itself, which is reached at its
				// network address; the HTTP prefix below is bound the same way.
				var tcp = new TcpListener(IPAddress.Loopback, raw);
				tcp.Start();
				Run(() => Accept(tcp));
			}
			if (http > 0)
			{
				var web = new HttpListener();
				web.Prefixes.Add("http://127.0.0.1:" + http + "/");
				web.Start();
				Run(() => Listen(web));
			}
			Journal(string.Format("# printer ready: raw {0}, http {1}, model {2}, RT type {3}, releases {4}/{5}", raw, http, printer.ModelCode, printer.RtType == "" ? "none" : printer.RtType, printer.SfRelease, printer.MfRelease));
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		static void Run(ThreadStart body)
		{
			new Thread(body) { IsBackground = true }.Start();
		}

		static void Journal(string line)
		{
			lock (sync)
			{
				Console.Out.WriteLine(line);
				Console.Out.Flush();
			}
		}

		/// <summary>Journals one frame and its answer.</summary>
		static string Exchange(string f)
		{
			lock (sync)
			{
				Journal("> " + (f.Length > 4 ? f.Substring(0, 4) + " " + f.Substring(4) : f));
				string a;
				try
				{
					a = printer.Answer(f);
				}
				catch (Exception)
				{
					// data not where the command has it: wrong value
					a = "ERROR13";
				}
				Journal("< " + (a ?? "(no answer)"));
				return a;
			}
		}

		static void Accept(TcpListener tcp)
		{
			while (true)
			{
				Socket s = tcp.AcceptSocket();
				Run(() => Serve(s));
			}
		}

		/// <summary>
		/// One raw TCP client: STX + command + ETX in, ACK + STX + answer + ETX out (NAK when no answer).
		/// After a 1099 the announced number of raw bytes is read unframed when it comes.
		/// </summary>
		static void Serve(Socket s)
		{
			byte[] buf = new byte[4096];
			int pos = 0, len = 0, pending = 0;
			// Next byte; -1 closed, -2 nothing within ms (ms < 0 waits for ever).
			int Next(int ms)
			{
				if (pos < len)
				{
					return buf[pos++];
				}
				if (ms >= 0 && !s.Poll(ms * 1000, SelectMode.SelectRead))
				{
					return -2;
				}
				len = s.Receive(buf);
				pos = 0;
				return len > 0 ? buf[pos++] : -1;
			}
			try
			{
				for (int b = Next(-1); b >= 0; b = Next(-1))
				{
					if (b == STX)
					{
						var f = new StringBuilder();
						while ((b = Next(-1)) >= 0 && b != ETX)
						{
							f.Append((char)b);
						}
						if (b < 0)
						{
							break;
						}
						string frame = f.ToString(), a = Exchange(frame);
						if (a == null)
						{
							s.Send(new[] { NAK });
							continue;
						}
						byte[] o = new byte[a.Length + 3];
						o[0] = ACK;
						o[1] = STX;
						Encoding.ASCII.GetBytes(a, 0, a.Length, o, 2);
						o[o.Length - 1] = ETX;
						s.Send(o);
						if (frame.StartsWith("1099") && frame.Length >= 12 && !a.StartsWith("ERR"))
						{
							int.TryParse(frame.Substring(6, 6), out pending);
						}
					}
					else if (pending > 0)
					{
						int n = 1;
						while (n < pending && Next(500) >= 0)
						{
							n++;
						}
						Journal(string.Format("# raw {0} bytes of {1} announced", n, pending));
						pending = 0;
					}
				}
			}
			catch (Exception)
			{
				// client gone
			}
			s.Close();
		}

		static void Listen(HttpListener web)
		{
			while (true)
			{
				HttpListenerContext c = web.GetContext();
				try
				{
					Reply(c);
				}
				catch (Exception e)
				{
					Journal("# http error: " + e.Message);
					c.Response.StatusCode = 500;
					c.Response.Close();
				}
			}
		}

		static string Esc(string s)
		{
			return SecurityElement.Escape(s);
		}

		static string Attributes(XmlElement e)
		{
			var sb = new StringBuilder(e.LocalName);
			foreach (XmlAttribute a in e.Attributes)
			{
				sb.AppendFormat(" {0}=\"{1}\"", a.Name, a.Value.Length > 80 ? "[" + a.Value.Length + " chars]" : a.Value);
			}
			if (!(e.FirstChild is XmlElement) && e.InnerText != "")
			{
				sb.Append(e.InnerText.Length > 80 ? " [" + e.InnerText.Length + " chars]" : " " + e.InnerText);
			}
			return sb.ToString();
		}

		/// <summary>
		/// FPMate: POST /cgi-bin/fpmate.cgi with a SOAP envelope holding a printerCommand (directIO
		/// frames, answered as the frame protocol answers) or a document (journalled, answered with success);
		/// HTTP 503 when the printer gives no answer.
		/// </summary>
		static void Reply(HttpListenerContext c)
		{
			var doc = new XmlDocument();
			using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
			{
				doc.LoadXml(r.ReadToEnd());
			}
			var cmd = (XmlElement)doc.DocumentElement.SelectSingleNode("*[local-name()='Body']/*");
			string success = "true", code = "", status = "2", info = "";
			if (cmd.LocalName == "printerCommand")
			{
				var d = (XmlElement)cmd.FirstChild;
				string a = Exchange(d.GetAttribute("command") + d.GetAttribute("data"));
				if (a == null)
				{
					success = null;
				}
				else if (a.StartsWith("ERR"))
				{
					success = "false";
					code = "PRINTER_ERROR";
					status = a.Substring(5);
				}
				else
				{
					info = "<responseCommand>" + Esc(a.Substring(0, 4)) + "</responseCommand><responseData>" + Esc(a.Substring(4)) + "</responseData>";
				}
			}
			else
			{
				lock (sync)
				{
					Journal("> " + Attributes(cmd));
					foreach (XmlElement e in cmd.SelectNodes(".//*"))
					{
						Journal(">   " + Attributes(e));
					}
					string fail = printer.FailCode(cmd.LocalName);
					int n;
					if (fail == "none")
					{
						success = null;
						Journal("< (no answer)");
					}
					else if (fail != null)
					{
						success = "false";
						code = "PRINTER_ERROR";
						status = fail;
					}
					else if ((n = printer.Document(cmd)) > 0)
					{
						info = "<fiscalReceiptNumber>" + n + "</fiscalReceiptNumber>";
					}
					if (success != null)
					{
						info = "<printerStatus>" + printer.Status + "</printerStatus>" + info;
						Journal(string.Format("< success={0} code={1} status={2} {3}", success, code, status, info));
					}
				}
			}
			if (success == null)
			{
				// no answer: the request fails
				c.Response.StatusCode = 503;
				c.Response.Close();
				return;
			}
			string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
				+ string.Format("<response success=\"{0}\" code=\"{1}\" status=\"{2}\"><addInfo>{3}</addInfo></response>", success, Esc(code), Esc(status), info)
				+ "</soapenv:Body></soapenv:Envelope>";
			byte[] body = new UTF8Encoding(false).GetBytes(xml);
			c.Response.ContentType = "text/xml; charset=utf-8";
			c.Response.ContentLength64 = body.Length;
			c.Response.OutputStream.Write(body, 0, body.Length);
			c.Response.Close();
		}
	}
}
