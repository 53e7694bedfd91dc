using System.Windows.Forms;
using QUAVORIX.DbHelper;
using QUAVORIX.FrontEnd.BusinessLogic;

namespace FiscalPrinterEpsonFP90III
{
	/// <summary>
	/// The plug-in class the host loads: its POS functions open the plug-in's forms and hand
	/// their results to the current transaction, where the device reads them when it prints.
	/// </summary>
	public class PluginEpsonFP90III
	{
		private readonly BLogic BL;
		private readonly FiscalDevice Device;

		public PluginEpsonFP90III(BLogic bl, FiscalDevice device)
		{
			BL = bl;
			Device = device;
		}

		/// <summary>
		/// Lottery code of the receipt (RT_LOTTERY_CODE, sent as 1135 at close).
		/// </summary>
		public void LotteryCode(bool remoteTerminal)
		{
			string code = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_LOTTERY_CODE"));
			int result;
			if (remoteTerminal)
				using (RemoteFrmLotteryCodeForm form = new RemoteFrmLotteryCodeForm())
					result = form.OpenForm(BL, this, ref code);
			else
				using (LotteryCode form = new LotteryCode())
					result = form.OpenForm(BL, ref code);
			SetCode("RT_LOTTERY_CODE", result, code, new LotteryClass.TransLotteryCode(code));
		}

		/// <summary>
		/// Customer's e-mail, phone or ID for the e-receipt (RT_ERECEIPT, sent as 1133/1132 at the opening).
		/// </summary>
		public void EReceipt(bool remoteTerminal)
		{
			string code = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_ERECEIPT"));
			int result;
			if (remoteTerminal)
				using (RemoteFrmEReceiptForm form = new RemoteFrmEReceiptForm())
					result = form.OpenForm(BL, this, ref code);
			else
				using (EReceiptForm form = new EReceiptForm())
					result = form.OpenForm(BL, ref code);
			SetCode("RT_ERECEIPT", result, code, new EReceiptClass.TransEReceipt(code));
		}

		/// <summary>
		/// The original document of a return: closing#document#serial#date into RT_VOID_CODE, the
		/// layout the device splits for the REFUND reference.
		/// </summary>
		public void OriginalDocument()
		{
			string closing = string.Empty, document = string.Empty, serial = string.Empty, date = string.Empty;
			using (LotteryRetryOrigTrans form = new LotteryRetryOrigTrans())
				if (form.OpenForm(BL, Device, ref closing, ref document, ref serial, ref date) == (int)DialogResult.OK)
					BL.CurrentTransaction.SetCustomField("RT_VOID_CODE", string.Join("#", closing, document, serial, date));
		}

		/// <summary>
		/// Lottery status of one document, queried on the device from the form.
		/// </summary>
		public void LotteryStatus()
		{
			using (LotterySingleStatus form = new LotterySingleStatus())
				form.OpenForm(BL, Device);
		}

		/// <summary>
		/// OK sets the code, Cancel (the form's delete button) clears it, Abort leaves it.
		/// </summary>
		private void SetCode(string field, int result, string code, TransItem item)
		{
			if (result != (int)DialogResult.OK && result != (int)DialogResult.Cancel)
				return;
			BL.CurrentTransaction.SetCustomField(field, code);
			BL.CurrentTransaction.Items.RemoveAll(i => i.GetType() == item.GetType());
			if (result == (int)DialogResult.OK)
				BL.CurrentTransaction.Items.Add(item);
		}
	}
}
