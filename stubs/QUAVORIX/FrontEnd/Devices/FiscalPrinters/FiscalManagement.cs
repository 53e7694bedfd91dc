// Stand-in for the host program's fiscal capability queries (QUAVORIX.FrontEnd.Devices.FiscalPrinters): DeleteOperationsFiscalManagement, QUAVORIXFunctionsFiscalManagement.
using QUAVORIX.FrontEnd.BusinessLogic;

namespace QUAVORIX.FrontEnd.Devices.FiscalPrinters
{
	/// <summary>
	/// Asks the printer (ManagesDeleteMode) whether and how it handles a delete mode; the printer
	/// fills in the answer.
	/// </summary>
	public class DeleteOperationsFiscalManagement
	{
		/// <summary>Same numbers as TransactionResumeData.DeleteTypes (SuspendTransaction is Suspend here); only the values the plug-in names.</summary>
		public enum DeleteTypes
		{
			Suspend = 7,
			EmergencyExit = 9
		}

		/// <param name="deleteType">Mode asked about.</param>
		/// <param name="description">Text of the operation (not used by the stand-in).</param>
		public DeleteOperationsFiscalManagement(TransactionResumeData.DeleteTypes deleteType, string description)
		{
			DeleteType = (DeleteTypes)(int)deleteType;
		}

		public DeleteTypes DeleteType { get; private set; }

		public bool IsSupported { get; set; }

		public bool PrintFiscally { get; set; }

		public bool AutoGenerateFiscalReturnId { get; set; }

		public string ErrorMessageNotManaged { get; set; }
	}

	/// <summary>
	/// Asks the printer (ManagesFunction) whether it handles a host function; the printer fills in
	/// the answer.
	/// </summary>
	public class QUAVORIXFunctionsFiscalManagement
	{
		public int FunctionCode { get; set; }

		public int FunctionParameter { get; set; }

		public bool IsSupported { get; set; }

		public string ErrorMessageNotManaged { get; set; }
	}
}
