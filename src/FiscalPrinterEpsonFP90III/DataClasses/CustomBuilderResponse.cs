/*
 * Carries the outcome of a custom builder step: a processed flag, a skip request, a numeric result
 * and a description.
 */
namespace FiscalPrinterEpsonFP90III.DataClasses
{
	public class CustomBuilderResponse
	{
		private bool _skip = false;

		public bool Processed { get; set; }

		/// <summary>
		/// Reads true only when Processed is also true, so Skip = true on an unprocessed response
		/// still reads false.
		/// </summary>
		public bool Skip
		{
			get { return (Processed && _skip); }
			set { _skip = value; }
		}

		public int Result { get; set; }

		public string Description { get; set; }

		public CustomBuilderResponse(bool processed = false)
		{
			Processed = processed;
			Skip = false;
			Result = 0;
			Description = string.Empty;
		}

		/// <summary>
		/// Marks the response processed by default, so a skip passed here takes effect.
		/// </summary>
		public void SetError(int errorValue, string errorDescription, bool skip = false, bool processed = true)
		{
			Result = errorValue;
			Description = errorDescription;
			Skip = skip;
			Processed = processed;
		}

		public override string ToString()
		{
			return string.Format("Custom Builder Response - Processed: {0}, Skip: {1}, Result: {2}, Description: {3}",
				Processed, Skip, Result, Description);
		}
	}
}
