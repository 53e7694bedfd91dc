using System;
using System.Globalization;
using System.Xml;

namespace FiscalPrinterEpsonFP90III
{
	/// <summary>
	/// Builds the ePOS-Print fiscal XML documents that NetBaseDeviceConnection posts to FP-Mate.
	/// The Open* methods return a new document holding only its root (plus the opening command for
	/// invoices); every other method appends one command element to the root of the document
	/// given. Arguments become attributes, numbers are written with the invariant culture, enums
	/// of FiscalDevice as their numbers, and a non-empty comment as the attribute comment.
	/// </summary>
	public static class EPOSPrintXMLHelper
	{
		/// <summary>
		/// Image encoding of a graphic (R = raster, base64).
		/// </summary>
		public enum GraphicFormat
		{
			R
		}

		/// <summary>
		/// Where a logo is printed.
		/// </summary>
		public enum GraphicLocation
		{
			All,
			ReceiptHeader
		}

		/// <summary>
		/// Logo operation: Set15 clears every location, Set sets the logo of a location, Upload only loads the bitmap.
		/// </summary>
		public enum GraphicOption
		{
			Set,
			Set15,
			Upload
		}

		private const string FiscalDocumentRoot = "printerFiscalDocument";

		private static XmlDocument Open(string root)
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement(root));
			return doc;
		}

		/// <summary>
		/// Appends an element to the root; attributes are given as name, value pairs.
		/// </summary>
		private static XmlElement Add(XmlDocument doc, string name, string comment, params object[] attributes)
		{
			XmlElement element = doc.CreateElement(name);
			for (int i = 0; i < attributes.Length; i += 2)
			{
				element.SetAttribute((string)attributes[i], Convert.ToString(attributes[i + 1], CultureInfo.InvariantCulture));
			}
			if (!string.IsNullOrEmpty(comment))
			{
				element.SetAttribute("comment", comment);
			}
			return (XmlElement)doc.DocumentElement.AppendChild(element);
		}

		/// <summary>
		/// Invoice: the document opens with beginFiscalDocument carrying the type and one more attribute.
		/// </summary>
		private static XmlDocument OpenFiscalDocument(string op, string documentType, string comment, string name, object value)
		{
			XmlDocument doc = Open(FiscalDocumentRoot);
			Add(doc, "beginFiscalDocument", comment, "operator", op, "documentType", documentType, name, value);
			return doc;
		}

		#region Documents

		public static XmlDocument OpenFiscalReceipt(string op, string comment)
		{
			return Open("printerFiscalReceipt");
		}

		public static XmlNode BeginFiscalReceipt(XmlDocument doc, string op, string comment)
		{
			return Add(doc, "beginFiscalReceipt", comment, "operator", op);
		}

		/// <summary>
		/// Closes a receipt, or a direct invoice opened with OpenDirectInvoice.
		/// </summary>
		public static void CloseFiscalReceipt(XmlDocument doc, string op, string comment)
		{
			Add(doc, doc.DocumentElement.Name == FiscalDocumentRoot ? "endFiscalDocument" : "endFiscalReceipt", comment, "operator", op);
		}

		/// <summary>
		/// Direct invoice: the header lines and the customer lines follow the opening command as
		/// printRecMessage elements of type AdditionalInvoiceHeader and InvoiceClientLines.
		/// </summary>
		public static XmlDocument OpenDirectInvoice(string op, string invoiceNum, string[] customer, string[] header, string comment)
		{
			XmlDocument doc = OpenFiscalDocument(op, "directInvoice", comment, "documentNumber", invoiceNum);
			for (int i = 0; i < header.Length; i++)
			{
				PrintRecMessage(doc, op, FiscalDevice.RowTypes.AdditionalInvoiceHeader, i + 1, FiscalDevice.EpsonFontAttributes.Normal, header[i], null);
			}
			for (int i = 0; i < customer.Length; i++)
			{
				PrintRecMessage(doc, op, FiscalDevice.RowTypes.InvoiceClientLines, i + 1, FiscalDevice.EpsonFontAttributes.Normal, customer[i], null);
			}
			return doc;
		}

		public static XmlDocument OpenFreeInvoice(string op, decimal total, string comment)
		{
			return OpenFiscalDocument(op, "freeInvoice", comment, "documentAmount", total);
		}

		public static XmlDocument OpenFreeInvoiceFromTicket(string op, decimal total, string comment)
		{
			return OpenFiscalDocument(op, "freeInvoiceFromTicket", comment, "documentAmount", total);
		}

		public static void PrintFiscalDocumentLine(XmlDocument doc, string op, int font, string text, string comment)
		{
			Add(doc, "printFiscalDocumentLine", comment, "operator", op, "font", font, "documentLine", text);
		}

		public static void CloseFreeInvoice(XmlDocument doc, string op, string comment)
		{
			Add(doc, "endFiscalDocument", comment, "operator", op);
		}

		public static void CloseFreeInvoiceFromTicket(XmlDocument doc, string op, string comment)
		{
			CloseFreeInvoice(doc, op, comment);
		}

		public static XmlDocument OpenNonFiscalReceipt(string op, string comment)
		{
			return Open("printerNonFiscal");
		}

		public static XmlNode BeginNonFiscalReceipt(XmlDocument doc, string op, string comment)
		{
			return Add(doc, "beginNonFiscal", comment, "operator", op);
		}

		public static void PrintNormal(XmlDocument doc, string op, int font, string text, string comment)
		{
			Add(doc, "printNormal", comment, "operator", op, "font", font, "data", text);
		}

		public static void CloseNonFiscalReceipt(XmlDocument doc, string op, string comment)
		{
			Add(doc, "endNonFiscal", comment, "operator", op);
		}

		#endregion

		#region Receipt body

		/// <summary>
		/// Sale line. The price is the one the caller passes (the line amount when quantity is 1).
		/// </summary>
		public static void PrintRecItem(XmlDocument doc, string op, string description, decimal quantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
		{
			RecItem(doc, "printRecItem", op, description, quantity, totalPrice, department, justification, comment);
		}

		public static void PrintRecRefund(XmlDocument doc, string op, string description, decimal quantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
		{
			RecItem(doc, "printRecRefund", op, description, quantity, totalPrice, department, justification, comment);
		}

		/// <summary>
		/// Discount or supplement (positive amount, sign given by the type code): on the subtotal
		/// for transaction-applied types, otherwise as an item adjustment.
		/// </summary>
		public static void PrintRecAdjustment(XmlDocument doc, string op, FiscalDevice.DiscountSupplementType type, string description, decimal amount, int department, int justification, string comment)
		{
			Adjustment(doc, type.IsTransactionApplied() ? "printRecSubtotalAdjustment" : "printRecItemAdjustment", op, description, amount, (int)type, department, justification, comment);
		}

		public static void PrintRecItemAdjustment(XmlDocument doc, string op, string description, decimal amount, int adjustmentType, int department, int justification, string comment)
		{
			Adjustment(doc, "printRecItemAdjustment", op, description, amount, adjustmentType, department, justification, comment);
		}

		private static void RecItem(XmlDocument doc, string name, string op, string description, decimal quantity, decimal price, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
		{
			Add(doc, name, comment, "operator", op, "description", description, "quantity", quantity, "unitPrice", price, "department", department, "justification", (int)justification);
		}

		private static void Adjustment(XmlDocument doc, string name, string op, string description, decimal amount, int adjustmentType, int department, int justification, string comment)
		{
			Add(doc, name, comment, "operator", op, "adjustmentType", adjustmentType, "description", description, "amount", amount, "department", department, "justification", justification);
		}

		public static void PrintRecMessage(XmlDocument doc, string op, FiscalDevice.RowTypes rowType, int index, FiscalDevice.EpsonFontAttributes font, string message, string comment)
		{
			Add(doc, "printRecMessage", comment, "operator", op, "messageType", (int)rowType, "index", index, "font", (int)font, "message", message);
		}

		public static void PrintRecTotal(XmlDocument doc, string op, string description, decimal amount, int paymentType, int index, int justification, string comment)
		{
			Add(doc, "printRecTotal", comment, "operator", op, "description", description, "payment", amount, "paymentType", paymentType, "index", index, "justification", justification);
		}

		public static void PrintBarCode(XmlDocument doc, string op, int position, int width, int height, int hriPosition, int hriFont, int codeType, string code, string comment)
		{
			Add(doc, "printBarCode", comment, "operator", op, "position", position, "width", width, "height", height, "hriPosition", hriPosition, "hriFont", hriFont, "codeType", codeType, "code", code);
		}

		public static void PrintQRCode(XmlDocument doc, string op, int alignment, int size, int errorCorrection, int codeType, string code, string comment)
		{
			Add(doc, "printQRCode", comment, "operator", op, "alignment", alignment, "size", size, "errorCorrection", errorCorrection, "codeType", codeType, "code", code);
		}

		public static void PrintLotteryCode(XmlDocument doc, string code, string op, string comment)
		{
			Add(doc, "printLotteryCode", comment, "operator", op, "code", code);
		}

		/// <summary>
		/// A device command inside the document, in the same form as NetBaseDeviceConnection's directIO.
		/// </summary>
		public static void PrintDirectIO(XmlDocument doc, string command, string data, string comment)
		{
			Add(doc, "directIO", comment, "command", command, "data", data);
		}

		#endregion

		#region Graphics

		/// <summary>
		/// Graphic (or raw ESC/POS bytes) printed in the document; the base64 data is the element text.
		/// </summary>
		public static void PrintGraphicCoupon(XmlDocument doc, string op, GraphicFormat format, string base64, string comment)
		{
			Add(doc, "printGraphicCoupon", comment, "operator", op, "graphicFormat", format).InnerText = base64;
		}

		/// <summary>
		/// Logo setting; the base64 bitmap, if any, is the element text.
		/// </summary>
		public static void SetLogo(XmlDocument doc, GraphicLocation location, int index, GraphicOption option, GraphicFormat format, string base64, string comment)
		{
			Add(doc, "setLogo", comment, "location", location, "index", index, "option", option, "graphicFormat", format).InnerText = base64;
		}

		#endregion
	}
}
