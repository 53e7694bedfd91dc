// Stand-in for the host program's fiscal printer base class (QUAVORIX.FrontEnd.Devices.FiscalPrinters): the fiscal document pipeline, slip layout and XML helpers the plug-in builds on.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Xml;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.Utilities;

namespace QUAVORIX.FrontEnd.Devices.FiscalPrinters
{
	/// <summary>Numbers identifying a printed fiscal document.</summary>
	public class FiscalDocumentId
	{
		/// <summary>Receipt number returned by CloseFiscalBill.</summary>
		public int FiscalBillNumber { get; set; }

		public int FiscalClosingNumber { get; set; }
	}

	public abstract class FiscalPrinterBase
	{
		[Flags]
		public enum FontAttributes
		{
			Normal = 0,
			Bold = 1,
			Big = 2
		}

		/// <summary>Slip pages filled by Decode; lines are separated by '\n'.</summary>
		protected List<StringBuilder> pagesBuffer = new List<StringBuilder>();

		protected int maxTextLength;

		protected FiscalPrinterBase(DevManager owner)
		{
			Owner = owner;
		}

		protected DevManager Owner { get; set; }

		public string SerialNumber { get; set; }

		protected int CharsPerLine { get; set; }

		/// <summary>Width of one character in dots.</summary>
		protected float FontWidth { get; } = 12;

		protected float WidthFactor { get; } = 1;

		/// <summary>Position, in dots, after the last character of the current slip line.</summary>
		protected float CursorPosition
		{
			get
			{
				string page = pagesBuffer[pagesBuffer.Count - 1].ToString();
				return (page.Length - page.LastIndexOf('\n') - 1) * FontWidth * WidthFactor;
			}
		}

		/// <summary>Nothing is held open by the base class.</summary>
		public virtual void Close()
		{
		}

		/// <summary>
		/// Prints the fiscal document of a transaction. The XML walked (element text is invariant culture):
		/// <code>
		/// &lt;transaction&gt;&lt;fiscal-bill&gt;
		///   &lt;transaction&gt; trans-num, logo-index, invoice-num (this one makes the document an invoice), ... &lt;/transaction&gt;
		///   &lt;article&gt; description, quantity (negative: returned article; default 1), weight, unit-price,
		///     total-price (line amount before the article's own discounts), taxable-amount, vat-percent,
		///     discounts/*/amount (summed as the discount), rt-vat-id, vat-code, ... &lt;/article&gt;
		///   &lt;discount&gt; or &lt;supplement&gt; description, total-price, applied-on/@numeric-value, ... &lt;/...&gt;
		///   &lt;text&gt;line&lt;/text&gt; (attributes bold="true" and big="true" print it bold and double height)
		///   &lt;tax&gt; description, vat-percent, taxable-amount, tax-amount &lt;/tax&gt;
		///   &lt;barcode type="qr" ...&gt;data&lt;/barcode&gt;
		///   &lt;fiscal-vat-code&gt;code&lt;/fiscal-vat-code&gt;
		///   &lt;payment type="cash"&gt; description, amount, cash-given (when positive it is the amount printed), code, rt-payment-type &lt;/payment&gt;
		/// &lt;/fiscal-bill&gt;&lt;/transaction&gt;
		/// </code>
		/// Other children are ignored; each hook gets its whole node.
		/// </summary>
		public virtual FiscalDocumentId PrintFiscal(string data, string voidCode)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(data);
			XmlNode bill = doc.SelectSingleNode("/transaction/fiscal-bill");
			PreprocessFiscalNode(bill);
			int transNum = (int)GetDecimalNodeValue(bill, "transaction/trans-num");
			if (bill.SelectSingleNode("transaction/invoice-num") != null)
				OpenFiscalInvoice(bill, voidCode, transNum);
			else
				OpenFiscalBill(bill, voidCode, transNum, bill.SelectSingleNode("transaction/logo-index") == null ? -1 : (int)GetDecimalNodeValue(bill, "transaction/logo-index"));
			foreach (XmlNode item in bill.SelectNodes("*"))
			{
				string description = GetStringNodeValue(item, "description");
				decimal totalPrice = GetDecimalNodeValue(item, "total-price");
				switch (item.Name)
				{
					case "article":
						decimal quantity = item.SelectSingleNode("quantity") == null ? 1 : GetDecimalNodeValue(item, "quantity");
						decimal unitPrice = GetDecimalNodeValue(item, "unit-price");
						decimal discount = 0;
						foreach (XmlNode d in item.SelectNodes("discounts/*"))
							discount += GetDecimalNodeValue(d, "amount");
						decimal? taxable = item.SelectSingleNode("taxable-amount") == null ? (decimal?)null : Math.Abs(GetDecimalNodeValue(item, "taxable-amount"));
						string quantityDescription = quantity == 1 ? "" : string.Format(CultureInfo.InvariantCulture, "{0:0.###} X {1:0.00}", Math.Abs(quantity), unitPrice);
						if (quantity < 0)
							PrintReturnedArticle(item, description, quantityDescription, quantity, GetDecimalNodeValue(item, "weight"), unitPrice, Math.Abs(totalPrice), discount, taxable, GetDecimalNodeValue(item, "vat-percent"));
						else
							PrintArticle(item, description, quantityDescription, quantity, GetDecimalNodeValue(item, "weight"), unitPrice, totalPrice, discount, taxable, GetDecimalNodeValue(item, "vat-percent"));
						break;
					case "discount":
						PrintDiscount(item, description, totalPrice);
						break;
					case "supplement":
						PrintSupplement(item, description, totalPrice);
						break;
					case "text":
						FontAttributes font = (item.Attributes["bold"]?.Value == "true" ? FontAttributes.Bold : FontAttributes.Normal)
							| (item.Attributes["big"]?.Value == "true" ? FontAttributes.Big : FontAttributes.Normal);
						PrintText(item.InnerText, font);
						break;
					case "tax":
						PrintTax(item, description, false, GetDecimalNodeValue(item, "vat-percent"), GetDecimalNodeValue(item, "taxable-amount"), GetDecimalNodeValue(item, "tax-amount"), 0, 0, 0);
						break;
					case "barcode":
						ParseXml(item.OuterXml, out NameValueCollection attributes, out string barcode);
						PrintFiscalBarcode(attributes, barcode);
						break;
					case "fiscal-vat-code":
						PrintVATCode(item.InnerText);
						break;
					case "payment":
						decimal cashGiven = GetDecimalNodeValue(item, "cash-given");
						PrintPayment(item, item.Attributes["type"]?.Value, description, cashGiven > 0 ? cashGiven : GetDecimalNodeValue(item, "amount"));
						break;
				}
			}
			return new FiscalDocumentId { FiscalBillNumber = CloseFiscalBill() };
		}

		/// <summary>
		/// Prints a non-fiscal (management) document: the text is laid out as a slip (Decode) and
		/// each page goes to PrintNonFiscalLines with the length of its widest line. A line
		/// &lt;barcode type="qr" ...&gt;data&lt;/barcode&gt; is printed as a barcode.
		/// </summary>
		public void PrintNonFiscal(string data)
		{
			Decode(data);
			foreach (StringBuilder page in pagesBuffer)
			{
				string[] lines = page.ToString().Split('\n');
				int maxLen = 0;
				foreach (string line in lines)
					maxLen = Math.Max(maxLen, line.Length);
				PrintNonFiscalLines(lines, maxLen);
			}
		}

		/// <summary>Hook run on the fiscal-bill node before it is walked; the base leaves it as it is.</summary>
		protected virtual void PreprocessFiscalNode(XmlNode node)
		{
		}

		protected abstract void OpenFiscalBill(XmlNode node, string voidCode, int transNum, int logoIndex);

		protected abstract void OpenFiscalInvoice(XmlNode node, string voidCode, int transNum);

		protected abstract void PrintArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent);

		protected abstract void PrintReturnedArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal absoluteTotalPrice, decimal discountAmount, decimal? absoluteTaxableAmount, decimal vatPercent);

		protected abstract void PrintDiscount(XmlNode node, string description, decimal totalPrice);

		protected abstract void PrintSupplement(XmlNode node, string description, decimal totalPrice);

		protected virtual void PrintText(string text)
		{
			PrintText(text, FontAttributes.Normal);
		}

		protected abstract void PrintText(string text, FontAttributes attributes);

		/// <summary>The fiscal printer works out VAT itself, so a tax line prints nothing.</summary>
		protected virtual void PrintTax(XmlNode node, string description, bool isArticleTax, decimal taxPercent, decimal taxableAmt, decimal taxAmt, decimal manualTaxAmt, decimal manualTaxQty, decimal taxAmtDiff)
		{
		}

		protected abstract void PrintFiscalBarcode(NameValueCollection attributes, string barcode);

		protected abstract void PrintVATCode(string vatCode);

		protected abstract void PrintPayment(XmlNode node, string type, string description, decimal amount);

		/// <summary>Closes the receipt and returns its number.</summary>
		protected abstract int CloseFiscalBill();

		protected abstract void PrintNonFiscalLines(string[] lines, int maxLen);

		protected abstract void VoidOpenBills();

		protected abstract void SetDateTime();

		protected abstract void SetBillHeader();

		protected abstract void InitFiscalMemory();

		protected abstract void SetPosition(float pixel);

		public abstract bool CanInstantiate(IniValue param);

		public abstract FiscalPrinterClosingData EndOfDayClosing();

		public abstract bool OpenFiscalDay(DbOperator currentOperator);

		public abstract void PrintEJByDate(DateTime dateFrom, DateTime dateTo);

		public abstract void PrintEJByClosureNumber(int numFrom, int numTo);

		public abstract void PrintFiscalReportByDate(DateTime dateFrom, DateTime dateTo);

		public abstract void PrintFiscalReportByClosureNum(int numFrom, int numTo);

		public abstract bool StoreBitmapsFiscal(Bitmap[] bitmaps);

		public abstract int ReturnTransactionsDigits { get; }

		public abstract bool ManagesFiscalInvoices { get; }

		public abstract bool ManagesDirectInvoices { get; }

		public virtual bool ManagesFunction(QUAVORIXFunctionsFiscalManagement functionManagement)
		{
			return true;
		}

		public virtual bool ManagesDeleteMode(DeleteOperationsFiscalManagement deleteOperationManagement)
		{
			return true;
		}

		/// <summary>
		/// Lays slip text into pagesBuffer. The text is plain: '\n' ends a line ('\r' is dropped), a
		/// form feed '\f' starts a new page (empty pages are skipped), and a tab '\t' moves to the
		/// next tab stop, every 8 characters, through SetPosition.
		/// </summary>
		protected void Decode(string data)
		{
			pagesBuffer.Clear();
			float tab = 8 * FontWidth * WidthFactor;
			foreach (string page in (data ?? "").Replace("\r", "").Split('\f'))
			{
				if (page.Length == 0)
					continue;
				pagesBuffer.Add(new StringBuilder());
				string[] lines = page.Split('\n');
				for (int l = 0; l < lines.Length; l++)
				{
					if (l > 0)
						pagesBuffer[pagesBuffer.Count - 1].Append('\n');
					string[] cells = lines[l].Split('\t');
					for (int c = 0; c < cells.Length; c++)
					{
						if (c > 0)
							SetPosition(((int)(CursorPosition / tab) + 1) * tab);
						AddString(ref cells[c]);
					}
				}
			}
		}

		/// <summary>Appends text to the current line of the last slip page.</summary>
		protected void AddString(ref string s)
		{
			pagesBuffer[pagesBuffer.Count - 1].Append(s);
		}

		/// <summary>Text of the child element found by the XPath name, or "" when absent.</summary>
		protected string GetStringNodeValue(XmlNode node, string name)
		{
			return node.SelectSingleNode(name)?.InnerText ?? string.Empty;
		}

		/// <summary>Own text of the child element found by the XPath name, as an invariant decimal; 0 when absent or not a number.</summary>
		protected decimal GetDecimalNodeValue(XmlNode node, string name)
		{
			XmlNode text = node.SelectSingleNode(name + "/text()");
			return text != null && decimal.TryParse(text.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value) ? value : 0;
		}

		/// <summary>Without accents, accented vowels become the plain vowel and an apostrophe ("è" gives "e'").</summary>
		protected string ConvertString(string line, bool useAccent)
		{
			if (line == null || useAccent)
				return line ?? string.Empty;
			const string accented = "àáèéìíòóùúÀÁÈÉÌÍÒÓÙÚ";
			const string plain = "aaeeiioouuAAEEIIOOUU";
			StringBuilder sb = new StringBuilder();
			foreach (char ch in line)
			{
				int i = accented.IndexOf(ch);
				if (i < 0)
					sb.Append(ch);
				else
					sb.Append(plain[i]).Append('\'');
			}
			return sb.ToString();
		}

		/// <summary>
		/// Parses one element line such as &lt;barcode type="qr" dim="6"&gt;data&lt;/barcode&gt;: values gets the
		/// attributes, text the element's text (the plug-in prints it as the barcode data).
		/// </summary>
		protected void ParseXml(string xml, out NameValueCollection values, out string text)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			values = new NameValueCollection();
			foreach (XmlAttribute attribute in doc.DocumentElement.Attributes)
				values.Add(attribute.Name, attribute.Value);
			text = doc.DocumentElement.InnerText;
		}
	}
}
