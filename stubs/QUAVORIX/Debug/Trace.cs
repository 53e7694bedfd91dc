// Stand-in for the host program's trace log (QUAVORIX.Debug): every line goes to standard error.
using System;

namespace QUAVORIX.Debug
{
	public static class Trace
	{
		public static void Trc(string text, params object[] args)
		{
			Console.Error.WriteLine(Translation.Trl.T(text, args));
		}

		public static void TrcFull(string text, params object[] args)
		{
			Trc(text, args);
		}

		public static void Log(string text, params object[] args)
		{
			Trc(text, args);
		}

		public static void Assert(bool condition, string message)
		{
			if (!condition)
				Trc("Assert failed: {0}", message);
		}

		public static void LogException(Exception ex)
		{
			Trc("{0}", ex);
		}

		public static void LogException(Exception ex, string message, bool showMessage)
		{
			Trc("{0} {1}", message, ex);
		}
	}
}
