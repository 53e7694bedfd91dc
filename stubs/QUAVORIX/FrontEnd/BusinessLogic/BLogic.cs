// Stand-in for the host program's business logic (QUAVORIX.FrontEnd.BusinessLogic): BLogic and its plug-in and prepayment managers.
using System;
using System.Collections.Generic;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.FrontEnd.LocalDatabase;
using QUAVORIX.FrontEnd.UserInterface;
using QUAVORIX.FrontEnd.UserInterface.Interfaces;

namespace QUAVORIX.FrontEnd.BusinessLogic
{
	/// <summary>
	/// Business-logic root handed to the plug-in. Messages go to the console; questions are
	/// answered with QuestionAnswer, keypads from values set beforehand or else in a keypad window.
	/// </summary>
	public class BLogic
	{
		public BLogic(LocalDB db)
		{
			DB = db;
		}

		public LocalDB DB { get; private set; }

		public Transaction CurrentTransaction { get; set; }

		public DbOperator CurrentOperator { get; set; }

		public PluginManager PM { get; } = new PluginManager();

		public PrepaymentManager PPM { get; } = new PrepaymentManager();

		public DateTime SystemTime
		{
			get { return DateTime.Now; }
		}

		/// <summary>Answers of AlphaKeypad/NumericKeypad, taken in order (a null one means cancelled); none left, the keypad window asks.</summary>
		public Queue<KeypadResult> KeypadAnswers { get; } = new Queue<KeypadResult>();

		public void MsgInfo(string message, int timeout)
		{
			Console.WriteLine("[Info] {0}", message);
		}

		public void MsgWarning(string message, int timeout = 0)
		{
			Console.WriteLine("[Warning] {0}", message);
		}

		/// <summary>The operator's answer to every question (set by the example and the tests).</summary>
		public bool QuestionAnswer { get; set; } = true;

		public bool MsgQuestion(string message, int timeout)
		{
			Console.WriteLine("[Question] {0} -> {1}", message, QuestionAnswer ? "yes" : "no");
			return QuestionAnswer;
		}

		public bool AlphaKeypad(KeypadParameters parameters, out KeypadResult result)
		{
			if (KeypadAnswers.Count > 0)
				result = KeypadAnswers.Dequeue();
			else
				using (KeypadForm keypad = new KeypadForm(parameters))
					result = keypad.Ask();
			return result != null;
		}

		public bool NumericKeypad(KeypadParameters parameters, out KeypadResult result)
		{
			return AlphaKeypad(parameters, out result);
		}

		public void OperatorLogout()
		{
			CurrentOperator = null;
		}
	}

	public class PluginManager
	{
		/// <summary>No plug-in is disabled.</summary>
		public bool IsPluginDisabled(object plugin)
		{
			return false;
		}
	}

	public class PrepaymentManager
	{
		public bool UsePrepayCountrySpecialRules { get; set; }
	}
}
