// Stand-in for the host program's device manager (QUAVORIX.FrontEnd.Devices): owner of the printer, operator messages on the console.
using System;
using QUAVORIX.FrontEnd.Devices.Interfaces;

namespace QUAVORIX.FrontEnd.Devices
{
	/// <summary>
	/// Owns the devices. Messages and the busy banner go to the console; questions are answered
	/// with QuestionAnswer.
	/// </summary>
	public class DevManager
	{
		public class TillInfo
		{
			public string BillHeader { get; set; }
		}

		/// <summary>Till settings the printer reads (bill header rows separated by '\n').</summary>
		public TillInfo TillData { get; } = new TillInfo();

		/// <summary>The slip printer registered with AddSlipPrinter.</summary>
		public ISlipPrinter SlipPrinter { get; private set; }

		public void AddSlipPrinter(ISlipPrinter printer)
		{
			SlipPrinter = printer;
		}

		public void MsgError(string message)
		{
			Console.WriteLine("[Error] {0}", message);
		}

		public void MsgInfo(string message)
		{
			Console.WriteLine("[Info] {0}", message);
		}

		public void MsgWarning(string message, int timeout = 0)
		{
			Console.WriteLine("[Warning] {0}", message);
		}

		/// <summary>The operator's answer to every question (set by the example and the tests).</summary>
		public bool QuestionAnswer { get; set; } = true;

		public bool MsgQuestion(string message)
		{
			Console.WriteLine("[Question] {0} -> {1}", message, QuestionAnswer ? "yes" : "no");
			return QuestionAnswer;
		}

		/// <summary>Shows the "please wait" banner.</summary>
		public void WarningInformation(string message)
		{
			Console.WriteLine("[Wait] {0}", message);
		}

		public void WarningClose()
		{
			Console.WriteLine("[Wait] closed");
		}
	}
}
