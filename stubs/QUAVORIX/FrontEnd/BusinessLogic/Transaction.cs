// Stand-in for the host program's transaction (QUAVORIX.FrontEnd.BusinessLogic): Transaction and TransactionResumeData.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QUAVORIX.FrontEnd.BusinessLogic
{
	/// <summary>
	/// The transaction being sold; its articles, payments, ... are in Items.
	/// </summary>
	public class Transaction : TransItem
	{
		public decimal Total { get; set; }

		public DateTime BookkeepingDate { get; set; }

		public int InvoiceNum { get; set; }

		public TransCustomer Customer { get; set; }

		/// <summary>Subsidy granted on the transaction, or null.</summary>
		public object Subsidy { get; set; }

		/// <summary>The transaction this one refers to (e.g. the voided one), or null.</summary>
		public Transaction AdditionalTransaction { get; set; }

		/// <summary>Fiscal closing (Z) number the transaction was printed in.</summary>
		public int FiscalClosingNum { get; set; }

		/// <summary>Fiscal document number the transaction was printed as.</summary>
		public int FiscalBillNum { get; set; }

		/// <summary>True once the transaction holds any item.</summary>
		public bool HasDataDefined
		{
			get { return Items.Count > 0; }
		}

		public IEnumerable<TransPayment> GetPayments()
		{
			return GetTransactionItems<TransPayment>(true);
		}

		/// <summary>
		/// Splits a void code "closing#document#mode#date": mode is a TransactionResumeData.DeleteTypes
		/// number or name, date is yyyyMMddHHmmss or ddMMyyyy. Returns the four parts, or null (ref
		/// arguments then partly filled) when the code does not have that layout.
		/// </summary>
		public static string[] ParseFiscalReturnComponents(string voidCode, ref int closingNum, ref int documentNum, ref TransactionResumeData.DeleteTypes mode, ref DateTime documentDate)
		{
			string[] parts = voidCode == null ? null : voidCode.Split('#');
			if (parts == null || parts.Length != 4
				|| !int.TryParse(parts[0], out closingNum)
				|| !int.TryParse(parts[1], out documentNum)
				|| !Enum.TryParse(parts[2], true, out mode)
				|| !DateTime.TryParseExact(parts[3], new[] { "yyyyMMddHHmmss", "ddMMyyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out documentDate))
				return null;
			return parts;
		}
	}

	public class TransactionResumeData
	{
		/// <summary>How a transaction (or line) is deleted; the number is the mode field of a void code.</summary>
		public enum DeleteTypes
		{
			NormalDelete = 0,
			DeleteAndDontEmptyResume = 1,
			DeleteLine = 2,
			DeleteTransaction = 3,
			ReplaceByReturn = 4,
			RestoreTransaction = 5,
			FreezeReturnLine = 6,
			SuspendTransaction = 7,
			Shutdown = 8,
			EmergencyExit = 9,
			Refund = 10
		}
	}
}
