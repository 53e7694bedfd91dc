namespace FiscalPrinterEpsonFP90III
{
	public class PluginEpsonFP90III
	{
	}
}
