/*
 * Non-working-period codes with translated labels; -1 means not available.
 */
using QUAVORIX.Translation;

namespace FiscalPrinterEpsonFP90III.Enums
{
	public enum NonWorkingPeriod
	{
		NotAvailable = -1,
		[Trl_T("Disabilitato")]
		Disabled = 0,
		[Trl_T("Eseguire Z-Report")]
		PerformZReport = 1
	}
}
