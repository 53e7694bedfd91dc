/*
 * Drives an Epson fiscal printer over a serial connection and also serves it as cash drawer,
 * customer display and slip printer. The constructor copies ini parameters (port, operator,
 * drawers, invoice and display switches) into fields and records itself as the static instance.
 * Connect creates the connection lazily, and InitPrinter stores the business logic and connects
 * before InitFiscalDevice runs. Each device operation builds a command frame string, made of a
 * four-digit command code followed by operator code and fixed-width fields, and sends it through
 * MyConnection.SendFrame with a timeout. Invoices go through Print and PrintNotFiscalDocument for
 * slip documents, or through OpenFiscalInvoice for fiscal invoices; the path depends on isTR,
 * InvoiceManagementDoc and ManagesDirectInvoices.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data;
using System.Xml;
using System.Globalization;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.Devices.Interfaces;
using QUAVORIX.Utilities;
using QUAVORIX.Debug;
using QUAVORIX.Translation;
using QUAVORIX.DbHelper;
using QUAVORIX.Serialization;
using FiscalPrinterEpsonFP90III.Enums;
using Trace = QUAVORIX.Debug.Trace;

namespace FiscalPrinterEpsonFP90III {
	public partial class FiscalDevice: FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable {
#region fields
		/// <summary>
		/// Timeout in milliseconds for most SendFrame calls; slower steps such as the invoice
		/// parameter query and drawer opening pass 10000 or 15000 explicitly.
		/// </summary>
		public const int MyTimeOut = 5000; //was 2000
		/// <summary>
		/// Backing field of NumberOfVATGroups, whose setter also pushes the value into the
		/// department manager.
		/// </summary>
		private int _valueOfNumberOfVATGroups;

		internal bool ValueOfInvoicesEnabled;
		private bool _valueOfDirectInvoicesEnabled;
        private bool _valueOfInvoicesForcedCompatibility;
        private bool valueOfIsMultipleBarcodeEnabled;
		/// <summary>
		/// Set to FP81II by the constructor; read through Type by ManagesCreditNotesAndInvoices and
		/// by the invoice row limit in Print.
		/// </summary>
		internal PrinterType valueOfType;
		string ValueOfCpuSwRelease;
        int valueOfRegistrationNumber;
        /// <summary>
        /// Read through FirmwareNotSupportInvoiceIndirect by ManagesDirectInvoices.
        /// </summary>
        internal bool valueOfFirmwareNotSupportInvoiceIndirect;

		public MainStatus MainStatus = MainStatus.InService;
		/// <summary>
		/// IsConnectedDeviceTelematicRecorder reads this on MyInstance: NotAvailable makes isTR
		/// false even when the recorder status query succeeds.
		/// </summary>
		public SubStatus SubStatus = SubStatus.RTProgrammed;
		public NonWorkingPeriod NonWorkingPeriod = NonWorkingPeriod.NotAvailable;
		/// <summary>
		/// An empty value on MyInstance forces isTR to true in IsConnectedDeviceTelematicRecorder.
		/// </summary>
		public string TRType = "M";
		public string rtWizardPasswd = string.Empty;
		public string rtWizardTimeout = string.Empty;
		private string _valueOfMfSwRelease = string.Empty;
		/// <summary>
		/// Readonly but assigned from the ini in the constructor; when false, Display sends
		/// nothing.
		/// </summary>
		public readonly bool DisplayEnabled = true;
		/// <summary>
		/// Chooses between the page-printing branch and the row-by-row header branch of
		/// PrintNotFiscalDocument on RT printers; defaults to true unless the ini value is "false".
		/// </summary>
		public readonly bool InvoiceManagementDoc = true;
		/// <summary>
		/// Permette di specificare il numero di scontrini after-fiscal richiesti
		/// </summary>
		public static int NearEndReceipts = 0;

		public String serializatorFileName;
		public Serializator serializator = new Serializator();

		protected string valueOfPortInitString;
		/// <summary>
		/// Parsed with int.Parse in the constructor, so a non-numeric "Drawers" value throws there;
		/// a missing value gives 0.
		/// </summary>
		private readonly int numDrawers;   //cash drawer(s) are connected to the printer
		protected XmlDocument ePOSPrintDocument = null;
		Form formLogo = null;

		//temporary values for the invoice customer
		private string invoiceCustomerDenomination;
		/// <summary>
		/// These customer fields and the denomination above are assigned only inside
		/// OpenFiscalInvoice's loop over customer-fiscal-data nodes, each padded to 40 characters;
		/// with no such node, whatever values they already hold are printed.
		/// </summary>
		private string invoiceCustomerAddress1;
		private string invoiceCustomerAddress2;
		private string invoiceCustomerVatNumber;
		private string invoiceCustomerFiscalCode;
		/// <summary>
		/// Starts as transaction/invoice-num; for non-direct invoices it is replaced by the number
		/// the printer returns in reply characters 16 to 19.
		/// </summary>
		private int invoiceNum;

		/// <summary>
		/// Overwritten by every constructor call, so code reading MyInstance sees the settings of
		/// the most recently built device.
		/// </summary>
		private static FiscalDevice valueOfMyInstance;
		public object lockObj = new object();
		private string Name = "EPSONFP90III";
		/// <summary>
		/// Set to true by OpenFiscalInvoice only after the busy checks pass.
		/// </summary>
		private bool _isPrintingInvoice = false;

		protected int afterPaymentTextLine;
		protected decimal _subtotal;
		protected int _lastArticleDepartment;
		public int calculateTransNum;
		protected string _vatId = string.Empty;
		protected List<TmpPayment> payments;

		protected const string paramNamePort = "PORT";
		protected const string paramNameAddress = "ADDRESS";
		#endregion fields
        /// <summary>
        /// Two-digit string appended to most frames; the constructor replaces it with the ini
        /// "Operator" value when it is 1 to 12, e.g. 7 becomes "07".
        /// </summary>
        internal string PrinterOperatorCode = "01";
		/// <summary>
		/// Defaults to true and is overwritten by IsConnectedDeviceTelematicRecorder;
		/// PrintNotFiscalDocument branches on it.
		/// </summary>
		internal bool isTR = true;

		#region public properties
		/// <summary>
		/// Includes Department, PLUs and VAT groups
		/// </summary>
		public int NumberOfVATGroups {
			get {
				return this._valueOfNumberOfVATGroups;
			}
			// The value is always stored; it reaches the department manager only when both the
			// departmentizer and its manager exist.
			set {
				this._valueOfNumberOfVATGroups = value;
				if (this.DeviceVatDepartmentizer != null && this.DeviceVatDepartmentizer.myVatDepartmentManager != null) {
					this.DeviceVatDepartmentizer.myVatDepartmentManager.NumberOfProgrammableDepartments = value;
				}
			}
		}

		public override int ReturnTransactionsDigits {
			get {
				// Zero digits when invoices are enabled but the printer cannot manage credit
				// notes, otherwise 15.
				return (InvoicesEnabled && !ManagesCreditNotesAndInvoices()) ? 0 : 15 ;
			}
		}

		/// <summary>
		/// True only with invoices enabled and either an FP81II or FP90III type or a registration
		/// number above 19999; e.g. 20000 on another type gives true, while 19999 gives false.
		/// </summary>
		public bool ManagesCreditNotesAndInvoices() {
			if (InvoicesEnabled) {
				if (Type == PrinterType.FP81II || Type == PrinterType.FP90III) {
					return true;
				}
				if (RegistrationNumber > 19999) {
					return true;
				}
			}
			return false;
		}

		public override bool ManagesFiscalInvoices {
			get {
				return InvoicesEnabled;
			}
		}

		public bool InvoicesEnabled {
			get {
				return this.ValueOfInvoicesEnabled;
			}
		}

		public bool DirectInvoicesEnabled {
			get {
				return this._valueOfDirectInvoicesEnabled;
			}
		}

		public bool InvoicesForcedCompatibility {
			get {
				return this._valueOfInvoicesForcedCompatibility;
			}
		}

		public bool IsMultipleBarcodeEnabled {
			get {
				return this.valueOfIsMultipleBarcodeEnabled;
			}
		}

		public PrinterType Type {
			get {
				return this.valueOfType;
			}
		}

		public string CpuSwRelease {
			get {
				return this.ValueOfCpuSwRelease;
			}
			set {
				this.ValueOfCpuSwRelease = value;
			}
		}

		public string MfSwRelease {
			get {
				return this._valueOfMfSwRelease;
			}
		}

		public decimal CpuSwReleaseNumber {
			get {
				decimal valueOfCpuSwReleaseNumber = 3m;
				try {
					// Parsed with the invariant culture, so "4.0050" gives 4.0050m regardless of
					// locale; an unparsable string leaves 3m, while Convert.ToDecimal turns a null
					// string into 0 without throwing.
					valueOfCpuSwReleaseNumber = Convert.ToDecimal(CpuSwRelease, CultureInfo.InvariantCulture);
				} catch {}
				return valueOfCpuSwReleaseNumber;
			}
		}

		public decimal MfSwReleaseNumber {
			get {
				decimal valueOfMfSwReleaseNumber = 3m;
				try {
					// Same parsing and fallback as CpuSwReleaseNumber, applied to the MF release.
					valueOfMfSwReleaseNumber = Convert.ToDecimal(MfSwRelease, CultureInfo.InvariantCulture);
				} catch {}
				return valueOfMfSwReleaseNumber;
			}
		}

		/// <summary>
		/// Il numero di RT dal firmware
		/// </summary>
		public int RegistrationNumber {
			get {
				return this.valueOfRegistrationNumber;
			}
		}

		/// <summary>
		/// se utilizzando il comando shop-partial-wide non è possibile stampare la stampante deve essere riconfigurata
		/// </summary>
		public bool FirmwareNotSupportInvoiceIndirect {
			get {
				return this.valueOfFirmwareNotSupportInvoiceIndirect;
			}
		}

		public virtual string IPAddress {
			get {
				// Null here; OpenFiscalInvoice sends header rows as serial frames only while
				// MyInstance.IPAddress is empty, and with a non-empty value passes them to
				// OpenDirectInvoice instead.
				return null;
			}
		}

		public virtual string PortInitString {
			get {
				return this.valueOfPortInitString;
			}
		}
		#endregion public properties

		#region internal properties
		internal DevManager InternalOwner {
			get {
				return Owner;
			}
		}

		internal string InternalName {
			get {
				return Name;
			}
		}

		internal int InternalCharsPerLine {
			get {
				return CharsPerLine;
			}
		}

		internal List<StringBuilder> InternalPagesBuffer {
			get {
				return pagesBuffer;
			}
		}

		internal string InternalConvertString(string line, bool useAccent) {
			return ConvertString(line, useAccent);
		}
		#endregion internal properties

		public int NumDrawers {
			get {
				return numDrawers;
			}
		}

		//method to check if the Drawer is open only
		public bool IsOpen() {
			// Sends command 1074 with the operator code. A reply shorter than 19 characters
			// returns false; otherwise the result is true when index 18 is '0'.
			string desc = string.Format("{0}: "+Trl.T("Printer operator")+" {1} "+Trl.T("IsOpen (drawer)"), Name, PrinterOperatorCode);
			string reply;
			MyConnection.SendFrame("1074" + PrinterOperatorCode, out reply, MyTimeOut, desc);
			if (reply == null || reply.Length < 19) return false;
			// A '0' at index 16 also resets MaxRetrycounter to 1 and clears FlagRispostaNear.
			if (reply[16] == '0') { MaxRetrycounter = 1; FlagRispostaNear = false; }
			return (reply[18] == '0');
		}

		//method to open the Drawer
		public void Open(int drawerNum) {
			string reply;
			// Sends one 1050 frame with a 10-second timeout and does not inspect the reply.
			MyConnection.SendFrame("1050" + PrinterOperatorCode, out reply, 10000, string.Format("{0}: "+Trl.T("Printer operator")+" {1} "+Trl.T("Open (Drawer)"), Name, PrinterOperatorCode));
		}

		void IDrawer.Close() {
			//no operation to do
		}

		public void Display(string line1, string line2) {
			if (DisplayEnabled && MyConnection != null) {
				string desc = string.Format("{0}: "+Trl.T("Print operator")+" {1} "+Trl.T("Display"), Name, PrinterOperatorCode);
				// Both lines go through ConvertString without accents and are sent back to back
				// between "1062", operator code, "1" and the trailing "00".
				string frame = ConvertString(line1, false) + ConvertString(line2, false);
				string reply;
				MyConnection.SendFrame("1062" + PrinterOperatorCode + "1" + frame + "00", out reply, 15000, desc);
			}
		}

		public virtual bool Print(SlipPrinterPrinterData docData) {
			bool ret = false;
			// Nothing happens and false is returned unless invoices are enabled; false also comes
			// back for fiscal receipts, oversized invoices and printer errors 16 or 34. A negative
			// total prints nothing yet still returns true.
			if (ManagesFiscalInvoices) {
				// void open bill before start printing......
				VoidOpenBills();
				if (docData.Type == SlipPrinterPrinterData.PrintType.FiscalReceipt) {
					Owner.MsgError(Trl.T("La stampante non gestisce le ricevute fiscali, modificare la tipologia del documento."));
					return false;
				}
				// Decode fills pagesBuffer; the row count is the sum of the '\n'-separated lines
				// of every page.
				Decode(docData.Data);
				int numLines = 0;
				foreach (StringBuilder pageLines in pagesBuffer) {
					numLines += pageLines.ToString().Split('\n').Length;
				}
				decimal valueOfCpuSwReleaseNumber = 3m;
				try {
					valueOfCpuSwReleaseNumber = Convert.ToDecimal(CpuSwRelease, CultureInfo.InvariantCulture);
				} catch {}
				// The limit applies only to types other than FP81II and FP90III. For example, 120
				// lines are rejected on CPU release 4.0040 and accepted on 4.0050.
				if (Type != PrinterType.FP81II && !(Type == PrinterType.FP90III)) {
					if (numLines > 99 && valueOfCpuSwReleaseNumber < 4.0050m) {
						Utils.Trc("{0}: Numero massimo di righe consentite per la fattura superato (Massimo 99 Righe),\nla fattura non può essere stampata.", Name);
						Owner.MsgError(Trl.T("La transazione contiene troppi articoli.\nLa stampa della fattura non è possibile."));
						return false;
					}
				}
				// We print in all cases as Invoice Management Document
				if (BL.PPM.UsePrepayCountrySpecialRules)
					docData.Total = docData.TotalTaxableAmount;
				if (docData.Total >= 0) {
					string frame = "4225";   //query printer for invoice parameters
					string reply;
					MyConnection.SendFrame(frame, out reply, 10000, Trl.T("Query printer for invoice parameters"));
					if (reply != null && reply.StartsWith("ERR")) {
						// The error code is read from reply characters 5 and 6; only 16 and 34
						// stop printing, and any other error goes on.
						int errCode = int.Parse(reply.Substring(5, 2));
						if (errCode == 16 || errCode == 34)	{
							//document not closed or busy, do not print
							return false;
						}
					}
					// Expected range: "99051" followed by 14 spaces. It is compared with the reply
					// from index 8, and the 4025 setting frame is sent only when they differ.
					string numInvoiceRange = "99051" + (new string(' ', 14));
					if (reply != null && reply.Substring(8) != numInvoiceRange) {
						frame = "40250001" + numInvoiceRange;   //settings suffisso numerici fatture/NC
						MyConnection.SendFrame(frame, out reply, 10000, Trl.T("Setting invoicing parameters in printer"));
					}
					PrintNotFiscalDocument(docData, string.Format("Printer operator {0} opening fiscal document (invoice)", PrinterOperatorCode), string.Format("Printer operator {0} close invoice", PrinterOperatorCode));
				}
				ret = true;
			}
			return ret;
		}

		public virtual void PrintNotFiscalDocument(SlipPrinterPrinterData docData, string commentOpen, string commentClose) {
			string frame, reply;
			// Three paths. A non-RT printer opens a document with 1095 and the total, prints the
			// text lines, then sends 1096 and 1097. An RT printer with InvoiceManagementDoc prints
			// the pages as non-fiscal lines. Otherwise the lines go into numbered 1078 rows and
			// 1052 opens the invoice.
			if (!isTR) {
				if (ManagesDirectInvoices || InvoicesForcedCompatibility) {
					// The total in cents is padded to nine digits, e.g. 12.34 gives "000001234".
					// The suffix is "0000" for direct or forced-compatibility invoices and "4000"
					// otherwise.
					frame = string.Format("109501{0:000000000}0000", docData.Total*100);
				} else {
					frame = string.Format("109501{0:000000000}4000", docData.Total*100);
				}
				MyConnection.SendFrame(frame, out reply, MyTimeOut, Trl.T(commentOpen));
				foreach (StringBuilder pageLines in pagesBuffer) {
					foreach (string line in pageLines.ToString().Split('\n')) {
						PrintNonFiscalText(line);
					}
				}
				frame = "1096" + PrinterOperatorCode + "0000";
				MyConnection.SendFrame(frame, out reply, MyTimeOut, string.Format(Trl.T("Printer operator")+" {0} "+Trl.T("print invoice amount"), PrinterOperatorCode));
				frame = "1097" + PrinterOperatorCode + "0000";
				MyConnection.SendFrame(frame, out reply, 10000, Trl.T(commentClose));
			} else  {
				if (MyInstance.InvoiceManagementDoc)
                {
					foreach (StringBuilder pageLines in pagesBuffer) {
						string[] lines = pageLines.ToString().Split('\n');
						// The longest line of the page is passed as the width for
						// PrintNonFiscalLines.
						int maxLenLine = 0;
						for (int k = 0; k < lines.Length; k++) {
							if (lines[k].Length > maxLenLine) {
								maxLenLine = lines[k].Length;
							}
						}
						PrintNonFiscalLines(lines, maxLenLine);
					}

					// A second copy of every page is printed when rt_setup row 1 has
					// rt_enable_double_invoice equal to 1. That row is read from the central
					// database when online and locally otherwise; with no row, one copy is
					// printed.
					string sqlCopieFiscali = string.Format("select rt_enable_double_invoice from rt_setup where id = 1");
					int doubleInvoice = 0;
					DataTable dt;
					if (BL.DB.Online) {
						dt = BL.DB.CentralDbSelectDataTable(sqlCopieFiscali);
					} else {
						dt = BL.DB.ExecuteDataTable(sqlCopieFiscali);
					}
					if (dt.Rows.Count > 0) {
					  doubleInvoice = SafeConvert.ToInt32(dt.Rows[0]["rt_enable_double_invoice"]);
					  if (doubleInvoice == 1) {
							foreach (StringBuilder pageLines in pagesBuffer) {
								string[] lines = pageLines.ToString().Split('\n');
								int maxLenLine = 0;
								for (int k = 0; k < lines.Length; k++) {
									if (lines[k].Length > maxLenLine) {
										maxLenLine = lines[k].Length;
									}
								}
								PrintNonFiscalLines(lines, maxLenLine);
							}
						}
					}
				} else {
					string response = string.Empty;
					// This frame is sent twice before the rows, the second time under the
					// additional-description label.
					frame = string.Format("401517000");   //No esercente
					MyConnection.SendFrame(frame, out response, MyTimeOut, Trl.T("No esercente"));
					string rowInvoice = "";
					// Add additional description before intestatario
					MyConnection.SendFrame(frame, out response, MyTimeOut, Trl.T("Adding additional description"));
					foreach (StringBuilder pageLines in pagesBuffer) {
						string[] lines = pageLines.ToString().Split('\n');
						int maxLenLine = 0;
						for (int k = 0; k < lines.Length; k++) {
							if (lines[k].Length > maxLenLine) {
								maxLenLine = lines[k].Length;
							}
						}
							// lineNumber and rCount are declared inside the page loop, so both
							// restart at zero on each page.
							int lineNumber = 0;
							int rCount = 0;
							foreach (string line in lines) {
								lineNumber++;

								if (lineNumber < 6) {
											 rowInvoice = "";
											rowInvoice = line;
											// PadRight only pads, so a line longer than 40
											// characters is sent at full length.
											rowInvoice = rowInvoice.PadRight(40, ' ');
											string Number = string.Format("{0}", lineNumber.ToString("00"));
											frame = string.Format("1078015{0}01{1}", Number, rowInvoice);
											MyConnection.SendFrame(frame, out response, MyTimeOut, Trl.T("Adding additional description"));
							   } else {
								   rCount++;
								   rowInvoice = "";
								   response = string.Empty;
								   string Row = "6";
								   string Number = "";
								   string[] InputString = { "" };
								   string Type = "01";
								   string Position = "1";
								   int Command = 1078;
								// Number row to use
									Number = rCount.ToString("00");
								// Only rCount values 1 to 5 are sent; the sixth and later extra
								// lines of a page are skipped.
								if (rCount < 6) {
										rowInvoice = line;
										rowInvoice = rowInvoice.PadRight(40, ' ');
										InputString[0] = Command.ToString() + Type + Row + Number + "0" + Position + rowInvoice;
										MyConnection.SendFrame(InputString[0], out response, MyTimeOut, Trl.T("Customer info"));
								   }


							   }
					   }
					}
						// After the rows, 1052 opens the document numbered with the current
						// transaction's InvoiceNum as five digits, e.g. 42 gives "10520100042".
						int transNum = BL.CurrentTransaction.InvoiceNum;
						frame = string.Format("105201{0:00000}",  transNum);   //numerazione doc
						MyConnection.SendFrame(frame, out reply, MyTimeOut, Trl.T(commentOpen));
				}
			}
		}

		/// <summary>
		/// Reads the invoice number, customer data and lender lines from the transaction XML, then
		/// clears open bills. It stops on printer errors 16 or 34, otherwise resets the invoice
		/// range when needed, sends logo and header rows, and opens the invoice as direct or
		/// indirect.
		/// </summary>
		protected override void OpenFiscalInvoice(XmlNode node, string voidCode, int transNum) {
			string frame, reply;

			List<string> lenderLinesList = new List<string>();

			invoiceNum = Convert.ToInt32(node.SelectSingleNode("transaction/invoice-num").InnerText);
			string invoiceSuffix = node.SelectSingleNode("transaction/invoice-suffix")?.InnerText;

			XmlNodeList vatNodes = node.SelectNodes("trans-item[@type='customer-fiscal-data']");
			if (vatNodes != null) {
				foreach (XmlNode vatNode in vatNodes) {
					string tmp;
					// Missing children concatenate as empty text, so denomination and both address
					// lines are never empty once a node exists, e.g. " () " for the second
					// address. VAT number and fiscal code stay null when absent and are then
					// skipped.
					tmp = vatNode.SelectSingleNode("name")?.InnerText + " " + vatNode.SelectSingleNode("surname")?.InnerText;
					invoiceCustomerDenomination = tmp.PadRight(40, ' ');
					tmp = vatNode.SelectSingleNode("resid-street")?.InnerText + " " + vatNode.SelectSingleNode("resid-zip")?.InnerText;
					invoiceCustomerAddress1 = tmp.PadRight(40, ' ');
					tmp = vatNode.SelectSingleNode("resid-city")?.InnerText + " (" + vatNode.SelectSingleNode("resid-district")?.InnerText + ") " + vatNode.SelectSingleNode("resid-country")?.InnerText;
					invoiceCustomerAddress2 = tmp.PadRight(40, ' ');
					invoiceCustomerVatNumber = vatNode.SelectSingleNode("fiscal-vat-number")?.InnerText.PadRight(40, ' ');
					invoiceCustomerFiscalCode = vatNode.SelectSingleNode("fiscal-code")?.InnerText.PadRight(40, ' ');
				}
			}

			XmlNode lendNode = node.SelectSingleNode("transaction/lender-lines");
			if (lendNode != null) {
				int cpt = 0;
				// cpt counts every child, empty ones included, and only non-empty texts among the
				// first five are kept; e.g. children "A", "", "B" give a list of A and B.
				foreach (XmlNode n in lendNode) {
					cpt++;
					// Chiave per identificativo RIF
					if (!string.IsNullOrEmpty(n.InnerText) && cpt < 6)
						lenderLinesList.Add(n.InnerText);
				}
			}

			// Open bills are cleared before the printer is queried, so the busy check runs on the
			// state left after cleaning.
			CleanOpenBills(node, -1);
			frame = "4225";   //query printer for invoice parameters
			MyConnection.SendFrame(frame, out reply, 10000, Trl.T("Query printer for invoice parameters"));
			if (reply != null && reply.StartsWith("ERR")) {
				int errCode = int.Parse(reply.Substring(5, 2));
				if (errCode == 16 || errCode == 34)	{
					//document not closed or busy, do not print
					return;
				}
			}
			// The printer's current invoice number is in the four characters at index 4. The range
			// is also rewritten when the local number is lower than the printer's. With no reply, or
			// another error, the invoice goes on with the printer's range as it is.
			var printerInvoiceNum = reply != null && !reply.StartsWith("ERR") ? Convert.ToInt32(reply.Substring(4, 4)) : 0;
			string numInvoiceRange = "99051" + (new string(' ', 14));
			// Example: a local invoiceNum of 12 against a printer number of 15 rewrites the range
			// even when the range text already matches.
			if (reply != null && !reply.StartsWith("ERR") && (reply.Substring(8) != numInvoiceRange || invoiceNum < printerInvoiceNum)) {
				frame = "40250001" + numInvoiceRange;   //settings suffisso numerici fatture/NC
				MyConnection.SendFrame(frame, out reply, 10000, Trl.T("Setting invoicing parameters in printer"));
			}
			// Set only after the busy checks, so an early return above leaves it unchanged.
			_isPrintingInvoice = true;

			// The logo frame's reply is discarded.
			frame = string.Format($"401519001");   //logo
			MyConnection.SendFrame(frame, out _, MyTimeOut, Trl.T("Logo"));

			int row = 1;
			// Lender lines go to rows starting at 01, formatted with two digits. row advances even
			// when the frame is skipped for an IP address.
			for (int n = 0; n < lenderLinesList.Count; n++) {
				if (n > 5) {
					continue;
				}
				var lenderLine = "";
				lenderLine = lenderLinesList[n];
				lenderLine = lenderLine.PadRight(40, ' ');
				frame = "1078015{0:00}01{1}";
				if (string.IsNullOrEmpty(MyInstance.IPAddress)) {
					MyConnection.SendFrame(string.Format(frame, row, lenderLine), out _, MyTimeOut, Trl.T("Invoice text"));
				}
				row++;
			}
			// row restarts at 1 and advances only for values that are present, so rows stay
			// consecutive: with no VAT number, the fiscal code takes row 04.
			row = 1;
			frame = "1078016{0:00}01{1}";
			if (!string.IsNullOrEmpty(invoiceCustomerDenomination)) {
				if (string.IsNullOrEmpty(MyInstance.IPAddress)) {
					MyConnection.SendFrame(string.Format(frame, row, invoiceCustomerDenomination), out _, MyTimeOut, Trl.T("Invoice text"));
				}
				row++;
			}
			if (!string.IsNullOrEmpty(invoiceCustomerAddress1)) {
				if (string.IsNullOrEmpty(MyInstance.IPAddress)) {
					MyConnection.SendFrame(string.Format(frame, row, invoiceCustomerAddress1), out _, MyTimeOut, Trl.T("Invoice text"));
				}
				row++;
			}
			if (!string.IsNullOrEmpty(invoiceCustomerAddress2)) {
				if (string.IsNullOrEmpty(MyInstance.IPAddress)) {
					MyConnection.SendFrame(string.Format(frame, row, invoiceCustomerAddress2), out _, MyTimeOut, Trl.T("Invoice text"));
				}
				row++;
			}
			if (!string.IsNullOrEmpty(invoiceCustomerVatNumber)) {
				if (string.IsNullOrEmpty(MyInstance.IPAddress)) {
					MyConnection.SendFrame(string.Format(frame, row, invoiceCustomerVatNumber), out _, MyTimeOut, Trl.T("Invoice text"));
				}
				row++;
			}
			//Fiscal code is optional
			if (!string.IsNullOrEmpty(invoiceCustomerFiscalCode)) {
				if (string.IsNullOrEmpty(MyInstance.IPAddress)) {
					MyConnection.SendFrame(string.Format(frame, row, invoiceCustomerFiscalCode), out _, MyTimeOut, Trl.T("Invoice text"));
				}
				row++;
			}

			// For a direct invoice with an IP address, header and lender lines go to
			// OpenDirectInvoice, since the serial rows above were skipped; without one, 1089 opens
			// it. Non-direct invoices use 1052 followed by OpenFiscalReceipt.
			if (ManagesDirectInvoices) {
				if (!string.IsNullOrEmpty(MyInstance.IPAddress)) {
					List<string> headerLines = new List<string>();
					if (!string.IsNullOrEmpty(invoiceCustomerDenomination)) {
						headerLines.Add(invoiceCustomerDenomination);
					}
					if (!string.IsNullOrEmpty(invoiceCustomerAddress1)) {
						headerLines.Add( invoiceCustomerAddress1);
					}
					if (!string.IsNullOrEmpty(invoiceCustomerAddress2)) {
						headerLines.Add( invoiceCustomerAddress2);
					}
					if (!string.IsNullOrEmpty(invoiceCustomerVatNumber)) {
						headerLines.Add( invoiceCustomerVatNumber);
					}
					if (!string.IsNullOrEmpty(invoiceCustomerFiscalCode)) {
						headerLines.Add( invoiceCustomerFiscalCode);
					}
					OpenDirectInvoice(invoiceNum + "", headerLines.ToArray(), lenderLinesList.ToArray(), "open direct invoice");
				} else {
					// PrinterOperatorCode is a string, so {0:00} leaves it as is; operator "01"
					// and invoice 42 give "10890100042".
					frame = string.Format("1089{0:00}{1:00000}", PrinterOperatorCode, invoiceNum);
					MyConnection.SendFrame(frame, out reply, MyTimeOut, Trl.T("Open invoice ")+invoiceNum.ToString());
				}
			} else {
				frame = string.Format("1052{0:00}{1:0000}", PrinterOperatorCode, invoiceNum);
				MyConnection.SendFrame(frame, out reply, MyTimeOut, Trl.T("Print non direct invoice"));
				// FPMate collects the invoice's rows in a document of its own, as for a receipt.
				OpenFiscalReceipt(Trl.T("Print non direct invoice"));
				//se la fattura è indiretta viene restituito nella risposta il numero assegnato
				if (reply != null && reply.Length >= 20) {
					// Only a reply of at least 20 characters replaces invoiceNum with the four
					// digits at index 16.
					invoiceNum = Convert.ToInt32(reply.Substring(16, 4));
				}
			}
		}

		protected override void SetPosition(float pixel) {
			string str = "";
			// Each space advances the cursor by FontWidth*WidthFactor. With cursor 0, width 12 and
			// a target of 24, the lowered target of 23.999 yields two spaces, and a float sum a
			// hair under 24 cannot add a third.
			pixel -= 0.001f;
			float i = CursorPosition;
			while (i < pixel) {
				str += " ";
				i += FontWidth*WidthFactor;
			}
			AddString(ref str);
		}

		//in input passa i parametri del tipo di stampanante
		public override bool CanInstantiate(IniValue param) {
			// && short-circuits, so the telematic-recorder probe runs only when a PORT parameter
			// exists; a true result also connects through PerformInstantiationCheck.
			return PerformInstantiationCheck(param.Parameters.Contains(paramNamePort) && !IsConnectedDeviceTelematicRecorder(param));
		}

		/// <summary>
		/// Connects to the device when it can be instantiated.
		/// </summary>
		/// <param name="canInstantiate"></param>
		/// <returns>False if the device is not instatiable</returns>
		protected bool PerformInstantiationCheck(bool canInstantiate) {
			if (canInstantiate) {
				Connect();
			}
			return canInstantiate;
		}

		public bool IsConnectedDeviceTelematicRecorder(IniValue param) {
			// Connects for the probe and always disconnects in finally. An exception leaves isTR
			// at its previous value, and that value is returned.
			Connect();
			try {
				bool dailyOpen;
				int numberOfSentFiles, numberOfOldFiles, numberOfRejectedFiles;
				// Both the recorder status query and a SubStatus other than NotAvailable on
				// MyInstance are needed for true; the out values are not used further.
				isTR = FiscalTelematicRecorder.GetTRStatus(MyConnection, PrinterOperatorCode, out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles)
					&& (MyInstance.SubStatus != Enums.SubStatus.NotAvailable);
				Utils.Trc("isTelematicRecorder: {0}", isTR);

				//Checks that the data is valid. If this is not the case, the printer is forced to the RT type!
				if (string.IsNullOrEmpty(MyInstance.TRType)) {
					Utils.Trc("-- Error!!! Forced Kernel RT --");
					isTR = true;
				}
			} catch {
				Disconnect();
			} finally {
				Disconnect();
			}
			return isTR;
		}

        /// <summary>
        /// Reads every setting from the ini parameters. Boolean switches are compared
        /// case-insensitively with "true" or "false", so "TRUE" also enables an invoice flag. The
        /// static instance is assigned near the end, after all fields are set.
        /// </summary>
        public FiscalDevice(DevManager owner, IniValue param): base(owner) {
			Owner = owner;
			Name = "FP-90III";
			valueOfType = PrinterType.FP81II;

			payments = new List<TmpPayment>();
			Utils = new FiscalDeviceUtils(this);
			valueOfPortInitString = param.ValueOf(paramNamePort);
			int printerOperatorValue = 0;
			// A non-numeric or out-of-range operator leaves the default "01".
			Int32.TryParse(param.ValueOf("Operator"), out printerOperatorValue);
			if (printerOperatorValue > 0 && printerOperatorValue <= 12) {
				PrinterOperatorCode = printerOperatorValue.ToString("d2");
			}
			numDrawers = int.Parse(param.ValueOf("Drawers", "0"));

			if (param.ValueOf("PrintInvoices", "").ToLower() == "true") {
				ValueOfInvoicesEnabled = true;
			}

			if (param.ValueOf("DirectInvoices","").ToLower() == "true") {
				Utils.Trc("Direct invoices enabled");
				_valueOfDirectInvoicesEnabled = true;
			}

			if (param.ValueOf("ForceInvoicesOldFW", "").ToLower() == "true") {
				_valueOfInvoicesForcedCompatibility = true;
			}

			//si valuta prima se disabilitare il display, poi se il comando è supportato dal SW
			if (param.ValueOf("DisplayEnabled", "true").ToLower() == "false") {
				DisplayEnabled = false;
			}
            this.valueOfIsMultipleBarcodeEnabled = param.ValueOf("MultipleBarcodes", "true").ToLower() == "true";

			// Static, so each new instance overwrites the value for all instances.
			NearEndReceipts = SafeConvert.ToInt32(param.ValueOf("NearEndReceipts", "0"));
			Trace.Trc("NearEndReceipts {0}", NearEndReceipts);

			if (param.ValueOf("InvoiceManagementDoc", "true").ToLower() == "false") {
				Utils.Trc("Invoice Management Document enabled");
				InvoiceManagementDoc = false;
			}

			// CharsPerLine and maxTextLength are fixed here, whatever the ini says.
			CharsPerLine = 40;
			maxTextLength = 32;
			valueOfMyInstance = this;
			Utils.Log("Instantiated");
			Utils.Log("*** 4623 RT XML7 ***");

		}

		~FiscalDevice() {
			// The finalizer calls Close, which also runs for instances that were never connected.
			Close();
		}

		public static FiscalDevice MyInstance {
			get {
				return valueOfMyInstance;
			}
		}

		public override bool ManagesDirectInvoices {
			get {
				// True when direct invoices are enabled, or when the firmware lacks indirect
				// invoices and compatibility is not forced; e.g. direct false, firmware flag true,
				// forced false gives true.
				return DirectInvoicesEnabled || ((FirmwareNotSupportInvoiceIndirect) && (!InvoicesForcedCompatibility));
			}
		}

		#region BaseDeviceConnection Methods

		public BaseDeviceConnection MyConnection;

		//The base class connection handling methods must be redefined
		//problem of multiple threads are solved checking the real status of connections directly from the serial port class
		//when properties IsOpen and or IsClosed are invoked

		#region serial port connection methods
		public virtual void Connect() {
			// The serial connection is created once, only when PortInitString is not empty; later
			// calls reuse it and reopen it only when it is closed.
			if (MyConnection == null && !string.IsNullOrEmpty(PortInitString)) {
				MyConnection = new SerialBaseDeviceConnection(Owner, Name, valueOfPortInitString);
			}
			// check if the connection exists and if it's not in use open it
			if(MyConnection != null && !MyConnection.IsOpen) {
				MyConnection.Open();
			}
		}

		public virtual void Disconnect() {
			// just close the connection.
            // The main purpose of the method is to avoid refactory in dependent classes.
            if(MyConnection != null) {
				// Closes without discarding MyConnection, so a later Connect reopens the same
				// object.
				MyConnection.Close();
			}
		}
		#endregion serial port connection methods

		public virtual void Dispose() {
			Disconnect();
		}
		#endregion BaseDeviceConnection Methods

		#region epson device
		public virtual void InitPrinter(BLogic bl) {
			// BL is stored before connecting and before InitFiscalDevice, since printing paths
			// such as Print and PrintNotFiscalDocument read BL.
			BL = bl;
            Connect();
            InitFiscalDevice();
		}

		public FiscalDeviceUtils Utils;
		internal BLogic BL;
		#endregion epson device

		#region internal class variables declaration
		public const string attrNameType = "type";
		public const string attrValueTypeEAN = "ean";
		public const string attrValueTypeUPC = "upc";
		public const string attrValueTypeUPCA = "upc-a";
		public const string attrValueTypeUPCE = "upc-e";
		public const string attrValueTypeITF = "itf";
		public const string attrValueTypeCodaBAR = "codabar";
		public const string attrValueTypeUPCAEV = "upc-aev";
		public const string attrValueTypeUPCEEV = "upc-eev";
		public const string attrValueTypeEANEV = "eanev";
		public const string attrValueTypeCode39EV = "code39ev";
		public const string attrValueTypeITFEV = "itfev";
		public const string attrValueTypeCodaBAREV = "codabarev";
		public const string attrValueTypeCode93EV = "code93ev";
		public const string attrValueTypeCode93 = "code93";
		public const string attrValueTypeCode128EV = "code128ev";
		public const string attrValueTypeCode128 = "code128";
		public const string attrValueTypeQRCode = "qr";
		public const string attrValueTypeQRCode1 = "qrcode1";
		public const string attrValueTypeQRCode2 = "qrcode2";

		public const string attrNameHRI = "hri";
		public const string attrNamePOS = "pos";
		public const string attrNameHeight = "height";
		public const string attrNameHriFont = "hrifont";
		public const string attrNameAlignment = "alignment";
		public const string attrNameDim = "dim";
		public const string attrNameECor = "ecor";
		public const string attrNameCharSet = "charsset";

		#region Epson command pair (ESC/GS)
		internal MemoryStream escModeBuffer;
		protected const byte ba = 0x61;	// 'a'
		protected const byte bSlash = 0x5C;	// '\' Print data in page mode
		protected const byte bCR = 13; // carriage return
		protected const byte bEsc = 27; // ESC
		protected const byte bf = 0x66;	// 'f'
		protected const byte bGS = 0x1D; // GS
		protected const byte bh = 0x68; // 'h'
		protected const byte bH = 0x48;	// 'H' HRI characters
		protected const byte bk = 0x6B; // 'k'
		protected const byte bLF = 10; // line feed
		protected const byte bw = 0x77; // 'w'
		protected const byte bSelectCharSet = 0x7b; // cmnd

		protected const byte bCharsetA = 0x41; //'A' PDF417
		protected const byte bCharsetB = 0x42; //'B' character set PDF417 QRcode
		protected const byte bCharsetC = 0x43; //'C' character set QRcode

		protected const byte bParenthesis = 0x28;	// '(' for functions below
		protected const byte bSnail = 0x40;	// '@'
		// 2D code
		protected const byte b2DTypeQRCode = 0x31;	// '1'
		protected const byte b2DFuncSetModel = 0x41;	// 'A'
		protected const byte b2DModel1 = 0x31;	// '1'
		protected const byte b2DModel2 = 0x32;	// '2'

		protected const byte b2DFuncModuleWidth = 0x43;	// 'C'
		protected const byte b2DFuncStoreData = 0x50;	// 'P'
		protected const byte b2DFuncPrintStoredData = 0x51;	// 'Q'
		protected const byte b2DFuncSetErrorCorrectionLevel = 0x45;	// 'E'
		protected const byte b2DErrorCorrectionLow = 0x30;	// '0'
		protected const byte b2DErrorCorrectionMiddleLow = 0x31;	// '1'
		protected const byte b2DErrorCorrectionMiddleHigh = 0x32;//'2'
		protected const byte b2DErrorCorrectionHigh = 0x33;	// '3'
		#endregion

		internal const string cmdQueryFlag = "421443";
		internal const string cmdSetFlag = "401443";
		internal const string flagValueLocked = "1";
		internal const string flagValueUnLocked = "0";

		internal int lastPeriodClosingNumber = 0;	// last X or Z number triggered by Client interface

		protected const string cmdReadGrandTotalRefunds = "205102";	// Manage additional FE parameters
		protected const string cmdGetDailyData = "2050";
		protected const string cmdReadGrandTotal = "2052";
		protected const string cmdBeginFiscalReceipt = "1085";
		protected const string cmdBeginNonFiscalReceipt = "1063";
		#endregion internal class variables declaration

		/// <summary>
		/// When set, NumberOfVATGroups also updates the programmable department count of its
		/// manager.
		/// </summary>
		public VATDepartmentizer DeviceVatDepartmentizer;
	}
}
