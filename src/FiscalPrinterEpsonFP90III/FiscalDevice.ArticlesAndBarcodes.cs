/*
 * Turns receipt content into commands for the fiscal printer: articles, discounts and surcharges,
 * VAT codes and barcodes. For an article, ManageArticleSplittingAndSendCommands picks a
 * department, stores it in _lastArticleDepartment and hands the line to a delegate such as
 * SendArticleCommand. That delegate formats a fixed-width frame and sends it through
 * MyConnection.SendFrame. Discounts and surcharges read _lastArticleDepartment, so they go to the
 * department of the article sent just before them, and they also move _subtotal.
 * PreprocessFiscalNode reorders and trims the fiscal XML before printing. Barcodes are either
 * written as raw ESC/GS bytes into escModeBuffer when IsMultipleBarcodeEnabled is set, or sent at
 * once as 1071/1075 printer commands.
 */
using System.Linq;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;using FiscalPrinterEpsonFP90III.DataClasses;
using System;
using System.Collections.Specialized;
using System.Xml;
using QUAVORIX.FrontEnd.DataClasses;
using QUAVORIX.Debug;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.Translation;
using QUAVORIX.DbHelper;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;

namespace FiscalPrinterEpsonFP90III
{
	public partial class FiscalDevice : FiscalPrinterBase
	{
		#region printing methods

		/// <summary>
		/// Overload that unpacks an ArticleInfo and forwards its fields, including Comment, to the
		/// full overload, so both entry points share one department and splitting path.
		/// </summary>
		protected void ManageArticleSplittingAndSendCommands(ArticleInfo articleInfo, DelegateSendArticleCommand sendArticleDelegate)
		{
            ManageArticleSplittingAndSendCommands(articleInfo.Description, articleInfo.QuantityDescription, articleInfo.Quantity, articleInfo.DiscountedPrice, articleInfo.Discount, articleInfo.TaxableAmount, articleInfo.VatPercent, sendArticleDelegate, articleInfo.Comment);
		}

		/// <summary>
		/// Handles articles splitting and sending of required commands
		/// </summary>
		protected void ManageArticleSplittingAndSendCommands(string description, string quantityDescription, decimal quantity, decimal discountedPrice, decimal discount, decimal? taxableAmount, decimal vatPercent, DelegateSendArticleCommand sendArticleDelegate, string comment)
		{
			// Decides whether VAT ids may be mapped to printer departments at all; when this is
			// false every article falls back to department 99.
			bool hasVatDepartments = CheckVatDep();

            // The special mapping applies only when isTR is set, the article has zero VAT and a
            // VAT id is present; every other case takes the generic lookup in the else branch.
            if (isTR && vatPercent == 0 && !string.IsNullOrEmpty(_vatId))
            {
                // Fixed VAT ids go to fixed departments, for example _vatId "7" gives department
                // 12, and ids "5" to "9" give departments 10 to 14.
                switch (_vatId)
                {
                    case "5"://4N1
                        _lastArticleDepartment = 10;
                        break;
                    case "6"://4N2
                        _lastArticleDepartment = 11;
                        break;
                    case "7"://4N3
                        _lastArticleDepartment = 12;
                        break;
                    case "8"://4N4
                        _lastArticleDepartment = 13;
                        break;
                    case "9"://4N5
                        _lastArticleDepartment = 14;
                        break;
                    default:
                        // Any other id is looked up in VatConverter.vatsRTIDDep; an id missing
                        // from that table, or no VAT departments at all, gives department 99.
                        _lastArticleDepartment = hasVatDepartments ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99) : 99;
                        break;
                }
            }
            else
            {
                // Same lookup as the default case above: with VAT departments and a known id the
                // mapped department is used, otherwise 99.
                _lastArticleDepartment = hasVatDepartments ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99) : 99;
            }

            taxableAmount = 0;
			decimal VATSubjectAmountPart;
			decimal VATExemptAmountPart;
			if (vatPercent != 0 && DoPartialVatExemption(discountedPrice, discount, taxableAmount, out VATSubjectAmountPart, out VATExemptAmountPart)
				)
			{
				quantityDescription += " " + description;
				description = "";
				PrintText(quantityDescription);
				int quantityOne = 1;
				sendArticleDelegate(description, quantityOne, VATSubjectAmountPart, _lastArticleDepartment, DisplayTextAlignement.DisplayFirstCharacters, comment + ": Taxed fraction");
				int VATCategoryExempt = 1;
				sendArticleDelegate(description, quantityOne, VATExemptAmountPart, VATCategoryExempt, DisplayTextAlignement.DisplayFirstCharacters, comment + ": Tax free fraction");

			}
			else
			{
				// When a quantity description exists it is printed as its own text line, and the
				// article is then sent with quantity 1, so the price passed is taken as the line
				// total.
				if (!string.IsNullOrEmpty(quantityDescription))
				{
					PrintText(quantityDescription);
					quantity = 1;
				}
				// The delegate gets _lastArticleDepartment, which was set above, so it must run
				// after the department has been chosen.
				sendArticleDelegate(description, quantity, discountedPrice, _lastArticleDepartment, DisplayTextAlignement.DisplayFirstCharacters, comment);

			}
		}

		/// <summary>
		/// Splits a line price into a VAT-subject part and a VAT-exempt part, and returns true only
		/// when such a split applies.
		/// </summary>
		protected bool DoPartialVatExemption(decimal discountedPrice, decimal discount, decimal? taxableAmount, out decimal VATSubjectAmount, out decimal VATExemptAmount)
		{
			// The gross price adds the discount back to the discounted price, for example 8
			// discounted plus 2 discount gives 10.
			decimal grossTotalPrice = discountedPrice + discount;
			VATSubjectAmount = grossTotalPrice;
			VATExemptAmount = new decimal();
            // A split is needed only when a taxable amount is given, is neither zero nor equal to
            // the gross price, and the gross price is not zero; in every other case the full gross
            // price stays VAT-subject and the exempt part stays 0.
            bool doTaxVat = (taxableAmount != null && taxableAmount != grossTotalPrice && taxableAmount != 0 && grossTotalPrice != 0);
			if (doTaxVat)
			{
                // The smaller of the two in absolute value becomes the subject part. Example:
                // gross 10 with taxable 6 gives subject 6, and the exempt part becomes 10 − 6 = 4.
                VATSubjectAmount = Math.Abs(taxableAmount.Value) < Math.Abs(grossTotalPrice) ? taxableAmount.Value : grossTotalPrice;//taxableAmount is amount of articles price that attracts vat, and subject to the QtyDescription manipulation, therefore this is always the positive amount; if qty < 0 then grossTotalPrice is negative and the operation will yield a negative VATExemptionAmountPart
				VATExemptAmount = grossTotalPrice - VATSubjectAmount;
			}
			return doTaxVat;
		}

		/// <summary>
		/// Send command of different for different devices
		/// </summary>
		/// <param name="description"></param>
		/// <param name="quantity"></param>
		/// <param name="totalPrice"></param>
        public virtual void SendArticleCommand(string description, decimal quantity, decimal totalPrice, int department, DisplayTextAlignement justification, string comment)
		{
			// Builds the 1080 sale frame: operator code, description formatted to 32 characters,
			// quantity in thousandths as 7 digits, price in hundredths as 9 digits, a 2-digit
			// department and the justification number. Example: quantity 2.5 and price 12.34 give
			// "0002500" and "000001234".
			string msg = string.Format("1080{0}{1}{2:0000000}{3:000000000}{4:00}{5}",
				PrinterOperatorCode,
				FormatString(ConvertString(description, true), 32),
				quantity * 1000,
				totalPrice * 100,
				department,
				(int)justification);

			string responseFrame;
			// The comment text is passed through Trl.T and given to SendFrame together with the
			// response frame and the MyTimeOut timeout.
			MyConnection.SendFrame(msg, out responseFrame, MyTimeOut, Trl.T(comment));
		}

		/// <summary>
		/// Returned-item counterpart of SendArticleCommand: the frame has the same layout but
		/// starts with 1081, and the first text field carries the quantity description.
		/// </summary>
		public virtual void SendReturnedArticleCommand(string quantityDescription, decimal returnQuantity, decimal totalPrice, int department, DisplayTextAlignement justification, string comment)
		{
			string msg = string.Format("1081{0}{1}{2:0000000}{3:000000000}{4:00}{5}",
				PrinterOperatorCode,
				FormatString(ConvertString(quantityDescription, true), 32),
				returnQuantity * 1000,
				totalPrice * 100,
				department,
				(int)justification);

			// reminder: maximum time-out for this command is 20 sec but no response
			// will get back if operation failed. Set to 10 and we will then
			// alert operator about the unknown printer status
			string responseFrame;
			MyConnection.SendFrame(msg, out responseFrame, 10000, Trl.T(comment));
		}

		/// <summary>
		/// Discounts and surcharges share one path; the last argument false marks a discount.
		/// </summary>
		protected override void PrintDiscount(XmlNode node, string description, decimal totalPrice)
		{
			ManageDiscountSupplement(node, description, totalPrice, false);
		}

		/// <summary>
		/// Same shared path as PrintDiscount, with true marking a surcharge.
		/// </summary>
		protected override void PrintSupplement(XmlNode node, string description, decimal totalPrice)
		{
			ManageDiscountSupplement(node, description, totalPrice, true);
		}

		protected void ManageDiscountSupplement(XmlNode node, string description, decimal amount, bool isSupplement)
		{
            // The discount type is read from the XML node and mapped to a printer type, and the
            // department is the one stored by the most recent article, so a discount is booked
            // against that article's department.
            ManageDiscountSupplement(node, description, amount, MapQUAVORIXDiscountType(GetQUAVORIXDiscountType(node), isSupplement), _lastArticleDepartment);
		}

		internal void ManageDiscountSupplement(XmlNode node, string description, decimal amount, DiscountSupplementType discountSupplementType, int departmentNumber)
		{
			// Whether the operation is a surcharge is derived from the mapped type, and this
			// choice later sets the sign of the _subtotal update.
			bool isSupplement = discountSupplementType.IsSupplement();
			string traceMessage = string.Format("{0}: Printer operator {3} {4}, {1} - {2:N}", Name, description, amount, PrinterOperatorCode, isSupplement ? "PrintSupplement" : "PrintDiscount");
			// A zero amount sends no discount command; it is printed through PrintArticle with
			// quantity 1 and zero values, and _subtotal is left as it is.
			if (amount == 0)
			{
				Utils.Trc(traceMessage);
				this.PrintArticle(node, description, "", 1, 0, amount, amount, 0, amount, 0);
			}
			else
			{
				SendPrintDiscountSupplementCommand(description, amount, discountSupplementType, departmentNumber, 1, traceMessage);
				// Keeps the running _subtotal in step with the printer. A surcharge of 5 adds 5
				// and a discount of 5 subtracts 5.
				_subtotal += amount * (isSupplement ? 1 : -1);
			}
		}

		protected DbDiscount.ApplicationType GetQUAVORIXDiscountType(XmlNode nodeDiscount)
		{
			// Reads the numeric-value attribute of the applied-on child; a null node gives null
			// through the ?. operator.
			XmlAttribute appliedOnAttribute = nodeDiscount?.SelectSingleNode("applied-on/@numeric-value") as XmlAttribute;
			// A missing attribute, or one that does not parse as an integer, falls back to
			// Subtotal, so a discount with no information is applied at subtotal level.
			return (appliedOnAttribute != null && int.TryParse(appliedOnAttribute.InnerText, out int appliedOnValue)) ? ((DbDiscount.ApplicationType)appliedOnValue) : DbDiscount.ApplicationType.Subtotal;
		}

		/// <summary>
		/// Translates a QUAVORIX discount type to the fiscal printer once.
		/// </summary>
		/// <returns></returns>
		protected DiscountSupplementType MapQUAVORIXDiscountType(DbDiscount.ApplicationType QUAVORIXDiscountType, bool isSupplement)
		{
			DiscountSupplementType discountSupplementType;
			// NetItem and NonFoodItem give the same printed subtotal type as Subtotal, without a
			// trace. Total gives the not-printed subtotal type.
			switch (QUAVORIXDiscountType)
			{
				case DbDiscount.ApplicationType.NetItem:
				case DbDiscount.ApplicationType.NonFoodItem:
					discountSupplementType = isSupplement ? DiscountSupplementType.SurchargeSubTotalPrinted : DiscountSupplementType.DiscountSubTotalPrinted;
					break;
				case DbDiscount.ApplicationType.Total:
					discountSupplementType = isSupplement ? DiscountSupplementType.SurchargeSubTotalNotPrinted : DiscountSupplementType.DiscountSubTotalNotPrinted;//Ticket total level
					break;
				case DbDiscount.ApplicationType.Subtotal:
				default:
					discountSupplementType = isSupplement ? DiscountSupplementType.SurchargeSubTotalPrinted : DiscountSupplementType.DiscountSubTotalPrinted;//Subtotal level, default.

					// The trace is written for Subtotal itself as well as for every value not
					// listed above.
					Utils.Trc("Discount of type " + QUAVORIXDiscountType.ToString() + " is not supported on fiscal device; will be applied to subtotal");
					break;
			}
			return discountSupplementType;
		}

		public virtual void SendPrintDiscountSupplementCommand(string description, decimal totalPrice, DiscountSupplementType supplementType, int department, int justification, string comment)
		{
			// Builds the 1083 frame: operator code, description formatted to 32 characters, amount
			// in hundredths as 9 digits, the numeric value of the discount or surcharge type, a
			// 2-digit department and the justification. Example: 3.50 becomes "000000350".
			string msg = string.Format("1083{0}{1}{2:000000000}{3}{4:00}{5}",
				PrinterOperatorCode,
				FormatString(ConvertString(description, true), 32),
				totalPrice * 100,
				(int)supplementType,
				department,
				justification);

			string responseFrame;
			MyConnection.SendFrame(msg, out responseFrame, MyTimeOut, Trl.T(comment));
		}

		protected override void PrintVATCode(string vatCode)
		{
			string traceString = string.Format("{0}: Printer operator {1} PrintVAT", Name, PrinterOperatorCode);
			// The VAT code is formatted to the printer's line width before it is sent; the raw
			// code is still passed on so its length can pick the command.
			string vatCodeMsg = FormatString(vatCode, CharsPerLine);

			SendPrintVATCodeCommand(vatCode, vatCodeMsg, traceString);
		}

        public virtual void SendPrintVATCodeCommand(string vatCode, string VATCodeMsg, string comment)
        {
            // A VAT code of exactly 16 characters uses command 1061; any other length uses 1060.
            int commandType = (vatCode.Length == 16) ? 1061 : 1060;

            string msg = string.Format("{0}{1}{2}",
                   commandType,
                   PrinterOperatorCode,
                   VATCodeMsg);

            string responseFrame;
            MyConnection.SendFrame(msg, out responseFrame, MyTimeOut, Trl.T(comment));
        }

        protected override void PreprocessFiscalNode(XmlNode node)
        {
            // The base preprocessing runs first, so the changes below work on the node as it
            // leaves the base class.
            base.PreprocessFiscalNode(node);
            //move fiscal-vat-code node after the article nodes
            XmlNode fiscalVatCodeNode = node.SelectSingleNode("fiscal-vat-code");
            // The fiscal-vat-code node is detached, then put back just before the first payment
            // child, or at the end when there are no payments, so it comes after the article
            // nodes.
            if (fiscalVatCodeNode != null)
            {
                node.RemoveChild(fiscalVatCodeNode);
                XmlNodeList payMentNodes = node.SelectNodes("payment");
                if (payMentNodes != null && payMentNodes.Count > 0)
                {
                    node.InsertBefore(fiscalVatCodeNode, payMentNodes[0]);
                }
                else
                {
                    node.AppendChild(fiscalVatCodeNode);
                }
            }

            //When a payment with an amount exists, payment methods that were not used are removed.
            bool hasPositivePayment = false;
            // First pass: looks for any payment whose effective amount is positive. A positive
            // cash-given value replaces amount, so cash tendered counts even when amount is zero.
            foreach (XmlNode paymentNode in node.SelectNodes("*"))
            {
                if (paymentNode.Name.ToLower() == "payment")
                {
                    decimal amount = GetDecimalNodeValue(paymentNode, "amount");
                    decimal cashTendered = GetDecimalNodeValue(paymentNode, "cash-given");
                    if (cashTendered > 0)
                    {
                        amount = cashTendered;
                    }
                    if (amount > 0)
                    {
                        hasPositivePayment = true;
                        break;
                    }
                }
            }
            // Zero payments are dropped only when at least one positive payment exists. Example:
            // cash 20 and card 0 leaves only cash; if every payment is 0, all of them are kept.
            if (hasPositivePayment)
            {
                // A node is removed only when its value is exactly zero; negative payments stay.
                // The nodes are listed first, so removing one does not end the walk early.
                foreach (XmlNode paymentNode in node.SelectNodes("*").Cast<XmlNode>().ToList())
                {
                    if (paymentNode.Name.ToLower() == "payment")
                    {
                        // The effective amount is worked out the same way as in the first pass, so
                        // both passes agree on which payments are zero.
                        decimal amount = GetDecimalNodeValue(paymentNode, "amount");
                        decimal cashTendered = GetDecimalNodeValue(paymentNode, "cash-given");
                        if (cashTendered > 0)
                        {
                            amount = cashTendered;
                        }
                        if (amount == 0)
                        {
                            node.RemoveChild(paymentNode);
                        }
                    }
                }
            }
        }

		#region Barcode generation
        internal bool ShouldTransmitEscModeBuffer
        {
            // True only when multiple-barcode mode is on and the ESC buffer exists with a nonzero
            // capacity.
            get { return IsMultipleBarcodeEnabled && escModeBuffer != null && escModeBuffer.Capacity > 0; }
        }

        protected override void PrintFiscalBarcode(NameValueCollection attributes, string barcode)
        {
            // In multiple-barcode mode the bytes are collected in escModeBuffer instead of being
            // sent to the printer at once.
            if (IsMultipleBarcodeEnabled)
            {
                WriteBarcodeToEscBuffer(attributes, barcode);
            }
            else
            {
                WriteBarcodeToPrinter(attributes, barcode);
            }
        }

        //Writes the barcode directly to the buffer
        // See Programming Guide for FP-90 III Printers "Printing a Barcode Using ESC Mode" and "Printing a QR Code Using ESC Mode"
        protected void WriteBarcodeToEscBuffer(NameValueCollection attributes, string barcode)
        {
            Utils.Trc("FiscalPrinterEpsonFP90III.PrinterFP90III.WriteBarcodeToEscBuffer - enter");

            // A blank or whitespace-only barcode writes nothing but the trace lines. The type
            // attribute must be present, because ToLower on a missing value throws.
            if (barcode.Trim().Length != 0 && IsMultipleBarcodeEnabled)
            {
                byte QRModel;
                BarcodeType barcodeType = ParseBarcodeType(attributes[attrNameType].ToLower(), barcode, out QRModel);
                // Plain linear types are turned into their EV counterparts for ESC mode; CODE93,
                // CODE128 and QR pass through unchanged.
                barcodeType = ConvertToEvBarcodeType(barcodeType);

                TraceUnsupportedAttributes(attributes, barcodeType);

                Utils.Trc("Printer operator {0} printing fiscal barcode {1} of type {2} to EscBuffer", PrinterOperatorCode, barcode, barcodeType);

                //New line before the barcode is sent to print
                escModeBuffer.WriteByte(bCR);
                escModeBuffer.WriteByte(bLF);

                switch (barcodeType)
                {
                    case BarcodeType.QR:
                        WriteQRBarcodeToEscBuffer(attributes, barcode);
                        break;
                    default:
                        WriteGenericBarcodeToEscBuffer(attributes, barcode);
                        break;
                }
            }

            Utils.Trc("FiscalPrinterEpsonFP90III.PrinterFP90III.WriteBarcodeToEscBuffer - exit");
        }

        protected void WriteQRBarcodeToEscBuffer(NameValueCollection attributes, string barcode)
        {
            byte QRModel;
            // The type is parsed again here to get the QR model byte, and nothing is written
            // unless the type really is QR.
            BarcodeType barcodeType = ParseBarcodeType(attributes[attrNameType].ToLower(), barcode, out QRModel);
            if (barcodeType == BarcodeType.QR)
            {
                barcodeType = ConvertToEvBarcodeType(barcodeType);

                // ESC @ resets the printer settings before the QR sequence begins.
                escModeBuffer.WriteByte(bEsc);// ESC
                escModeBuffer.WriteByte(bSnail);// @

                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bParenthesis);// GS(k)
                escModeBuffer.WriteByte(bk);// Function 165
                // pL/pH give the count of bytes that follow pH, here 4: cn, fn and the two model
                // bytes.
                escModeBuffer.WriteByte(0x04);// pL
                escModeBuffer.WriteByte(0x00);// pH
                escModeBuffer.WriteByte(b2DTypeQRCode);// cn
                escModeBuffer.WriteByte(b2DFuncSetModel);// fn
                escModeBuffer.WriteByte(QRModel);
                escModeBuffer.WriteByte(0x00);

                //The formula for dB params should be: width = ((dim + 1) * 4) * 0.125 mm
                int dim;
                // The module size comes from the dim attribute; a missing or non-numeric value
                // uses 8. It is cast to a single byte.
                if (string.IsNullOrEmpty(attributes[attrNameDim]) || !int.TryParse(attributes[attrNameDim], out dim))
                {
                    dim = 8; //Default: 32 dots 
                }
                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bParenthesis);// GS(k)
                escModeBuffer.WriteByte(bk);// Function 165
                escModeBuffer.WriteByte(0x03);// pL
                escModeBuffer.WriteByte(0x00);// pH
                escModeBuffer.WriteByte(b2DTypeQRCode);// cn
                escModeBuffer.WriteByte(b2DFuncModuleWidth);// fn
                escModeBuffer.WriteByte((byte)dim);

                //ECorrection
                byte eCorrection;
                int ecor;
                // The level comes from the ecor attribute: a missing, non-numeric or non-positive
                // value gives L, 1 gives M, 2 gives Q, and anything above 2 gives H.
                if (string.IsNullOrEmpty(attributes[attrNameECor]) || !int.TryParse(attributes[attrNameECor], out ecor))
                {
                    eCorrection = b2DErrorCorrectionLow; // Level L at 7%
                }
                else
                {
                    eCorrection = ecor <= 0 ? b2DErrorCorrectionLow : ecor == 1 ? b2DErrorCorrectionMiddleLow : (ecor == 2 ? b2DErrorCorrectionMiddleHigh : b2DErrorCorrectionHigh);// 48=L 7%, 49=M 15%, 50=Q 25%, 51=H 30%
                }
                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bParenthesis);// GS(k)
                escModeBuffer.WriteByte(bk);// Function 165
                escModeBuffer.WriteByte(0x03);// pL
                escModeBuffer.WriteByte(0x00);// pH
                escModeBuffer.WriteByte(b2DTypeQRCode);// cn
                escModeBuffer.WriteByte(b2DFuncSetErrorCorrectionLevel);// fn
                escModeBuffer.WriteByte(eCorrection);// n

                // The store-data length counts the cn, fn and m bytes plus the data, split low
                // byte first. Example: 300 characters give 303, written as pL 0x2F and pH 0x01.
                short barcodeSize = (short)(barcode.Length + 3);
                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bParenthesis);// GS(k)
                escModeBuffer.WriteByte(bk);// Function 165
                escModeBuffer.WriteByte((byte)(barcodeSize & 0xFF));// pL
                escModeBuffer.WriteByte((byte)((barcodeSize & 0xFF00) / 0x100));// pH
                escModeBuffer.WriteByte(b2DTypeQRCode);// cn
                escModeBuffer.WriteByte(b2DFuncStoreData);// fn
                escModeBuffer.WriteByte(0x30);// m

                // Each character is written as its low 8 bits, so the data should be single-byte
                // characters.
                foreach (char c in barcode)
                {
                    escModeBuffer.WriteByte((byte)c);
                }

                // Alignment is set after the data is stored and before the print function, so it
                // applies to the printed symbol.
                WriteAlignmentToEscBuffer(attributes);

                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bParenthesis);// GS(k)
                escModeBuffer.WriteByte(bk);// Function 165
                escModeBuffer.WriteByte(0x03);// pL
                escModeBuffer.WriteByte(0x00);// pH
                escModeBuffer.WriteByte(b2DTypeQRCode);// cn
                escModeBuffer.WriteByte(b2DFuncPrintStoredData);// fn
                escModeBuffer.WriteByte(0x30);//m

                // A second ESC @ resets the printer after the symbol, so its settings do not carry
                // over to later output.
                escModeBuffer.WriteByte(bEsc);// ESC
                escModeBuffer.WriteByte(bSnail);// @
            }
        }

        protected void WriteGenericBarcodeToEscBuffer(NameValueCollection attributes, string barcode)
        {
            byte QRModel;
            BarcodeType barcodeType = ParseBarcodeType(attributes[attrNameType].ToLower(), barcode, out QRModel);
            // Mirrors the QR method: the type is parsed again, and this method writes only non-QR
            // types.
            if (barcodeType != BarcodeType.QR)
            {
                barcodeType = ConvertToEvBarcodeType(barcodeType);

                //GS w -  W is max width and S is the smallest unit that differentiates wide and narrow bars.
                BarcodeWidth barcodeWidth = BarcodeWidth.S;
                int Wmax;
                // GuessBarcodeSize chooses the module width for this type and data; Wmax is also
                // returned but is not used in ESC mode.
                GuessBarcodeSize(barcodeType, barcode, out barcodeWidth, out Wmax);

                //GS h - height
                int barHeight = 150;
                // Height defaults to 150 and is capped at 255, because GS h takes a single byte.
                if (!string.IsNullOrEmpty(attributes[attrNameHeight]))
                {
                    barHeight = SafeConvert.ToInt32(attributes[attrNameHeight]);
                    if (barHeight > 255) barHeight = 255;
                }
                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bh);// GSh
                escModeBuffer.WriteByte((byte)barHeight);

                //GS w W
                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bw);// GSw
                escModeBuffer.WriteByte((byte)barcodeWidth);

                //GS H
                BarcodeDigitsPosition barcodeHRI = BarcodeDigitsPosition.Below;
                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bH);// GSH
                // The HRI attribute is parsed with int.Parse, so a non-numeric value throws.
                // Numbers outside 0–3 keep the default Below.
                if (!string.IsNullOrEmpty(attributes[attrNameHRI]))
                {
                    switch (int.Parse(attributes[attrNameHRI]))
                    {
                        case 0: barcodeHRI = BarcodeDigitsPosition.DontPrint; break;
                        case 1: barcodeHRI = BarcodeDigitsPosition.Above; break;
                        case 2: barcodeHRI = BarcodeDigitsPosition.Below; break;
                        case 3: barcodeHRI = BarcodeDigitsPosition.Both; break;
                    }
                }
                escModeBuffer.WriteByte((byte)barcodeHRI);

                //GS f
                BarcodeFont barcodeFont = BarcodeFont.A;
                if (!string.IsNullOrEmpty(attributes[attrNameHriFont]))
                {
                    try
                    {
                        // Enum.Parse accepts an enum member name or a number; an invalid value is
                        // logged and font A is kept.
                        barcodeFont = (BarcodeFont)Enum.Parse(typeof(BarcodeFont), SafeConvert.ToString(attributes[attrNameHriFont]));
                    }
                    catch (Exception)
                    {
                        Utils.Log("Invalid value for hriFont attribute: {0}", attributes[attrNameHriFont]);
                    }
                }
                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bf);// GSf
                escModeBuffer.WriteByte((byte)barcodeFont);

                //ESC \ nL nH
                short barcodePosition = 0;
                if (!string.IsNullOrEmpty(attributes[attrNamePOS]))
                {
                    try
                    {
                        // The position is cast to short and written below as two bytes, low byte
                        // first. Example: 300 gives 0x2C then 0x01.
                        barcodePosition = (short)SafeConvert.ToInt32(attributes[attrNamePOS]);
                    }
                    catch (Exception)
                    {
                        Utils.Log("Invalid value for pos attribute: {0}", attributes[attrNamePOS]);
                    }
                }
                escModeBuffer.WriteByte(bEsc);// ESC*)
                escModeBuffer.WriteByte(bSlash);// ESC\
                escModeBuffer.WriteByte((byte)(barcodePosition & 0xFF));
                escModeBuffer.WriteByte((byte)((barcodePosition & 0xFF00) / 0x100));

                WriteAlignmentToEscBuffer(attributes);

                // GS k m d1...dk 0x00
                escModeBuffer.WriteByte(bGS);// GS*)
                escModeBuffer.WriteByte(bk);// GS k
                // The converted type value is the m byte of GS k, so the EV conversion done by the
                // caller decides which ESC-mode code is sent.
                escModeBuffer.WriteByte((byte)barcodeType);

                // For CODE128 the length byte adds 2 for the '{' selector and the charset byte
                // written before the data. Example: "ABC" gives 5.
                byte barcodeSize = barcodeType == BarcodeType.CODE128 ? (byte)(barcode.Length + 2) : (byte)barcode.Length;
                escModeBuffer.WriteByte(barcodeSize);

                byte cs;
                string barcodeCharset;
                // Only CODE128 gets a charset prefix; ParseCODE128BarcodeCharSet overwrites the
                // initial charset A value with the one taken from the attributes.
                if (barcodeType == BarcodeType.CODE128)
                {
                    cs = bCharsetA;//A
                    ParseCODE128BarcodeCharSet(attributes, out barcodeCharset, out cs);

                    escModeBuffer.WriteByte(bSelectCharSet);//char '{'
                    escModeBuffer.WriteByte(cs);
                }

                foreach (char c in barcode)
                {
                    escModeBuffer.WriteByte((byte)c);
                }

                // A closing CR LF ends the barcode line, matching the CR LF the caller writes
                // before it.
                escModeBuffer.WriteByte(bCR);
                escModeBuffer.WriteByte(bLF);
            }
        }

        protected void WriteAlignmentToEscBuffer(NameValueCollection attributes)
        {
            BarcodeAlignment barcodeAlignment = BarcodeAlignment.Left;
            // Alignment defaults to Left; an unparsable attribute is logged and Left is kept. ESC
            // a then sets it for what is printed next.
            if (!string.IsNullOrEmpty(attributes[attrNameAlignment]))
            {
                try
                {
                    barcodeAlignment = (BarcodeAlignment)Enum.Parse(typeof(BarcodeAlignment), SafeConvert.ToString(attributes[attrNameAlignment]));
                }
                catch (Exception)
                {
                    Utils.Log("Invalid value for alignment attribute: {0}", attributes[attrNameAlignment]);
                }
            }
            escModeBuffer.WriteByte(bEsc);// ESC
            escModeBuffer.WriteByte(ba);// a
            escModeBuffer.WriteByte((byte)barcodeAlignment);
        }

        protected void WriteBarcodeToPrinter(NameValueCollection attributes, string barcode)
        {
            Utils.Trc("FiscalPrinterEpsonFP90III.PrinterFP90III.WriteBarcodeToPrinter - enter");

            string barcodeType = attributes[attrNameType].ToLower();
            byte QRModel;
            // Unlike the ESC-buffer path, the parsed type is not converted to an EV type here, and
            // the trace message shows the raw attribute text.
            BarcodeType barcodeTypeValue = ParseBarcodeType(barcodeType, barcode, out QRModel);
            BarcodeWidth barcodeWidth;
            int Wmax;
            GuessBarcodeSize(barcodeTypeValue, barcode, out barcodeWidth, out Wmax);
            TraceUnsupportedAttributes(attributes, barcodeTypeValue);

            string msgDescription = string.Format("Printer operator {0} printing fiscal barcode {1} of type {2}", PrinterOperatorCode, barcode, barcodeType);
            if (barcodeTypeValue != BarcodeType.QR)
            {
                // Defaults for linear barcodes are position 20, height 150, HRI 2 and font 2; any
                // attribute that is present replaces its default through int.Parse, which throws
                // on non-numeric text.
                int positionInPoint = 20;
                int barHeight = 150;
                int barcodeHRI = 2;
                int HRIFont = 2;
                string barcodeCharset = "";
                // Only CODE128 gets a charset string; for every other type the charset field stays
                // empty in the command.
                if (barcodeTypeValue == BarcodeType.CODE128)
                {
                    byte cs;
                    ParseCODE128BarcodeCharSet(attributes, out barcodeCharset, out cs);
                    if (!"0£1£2£3".Contains(barcodeCharset))
                        barcodeHRI = 2;
                }

                if (!string.IsNullOrEmpty(attributes[attrNamePOS]))
                {
                    positionInPoint = int.Parse(attributes[attrNamePOS]);
                }
                if (!string.IsNullOrEmpty(attributes[attrNameHeight]))
                {
                    barHeight = int.Parse(attributes[attrNameHeight]);
                }
                if (!string.IsNullOrEmpty(attributes[attrNameHRI]))
                {
                    barcodeHRI = int.Parse(attributes[attrNameHRI]);
                }
                if (!string.IsNullOrEmpty(attributes[attrNameHriFont]))
                {
                    HRIFont = int.Parse(attributes[attrNameHriFont]);
                }

                SendPrintBarCodeCommand(QRModel, barcodeTypeValue, barcode, positionInPoint, Wmax, barHeight, barcodeHRI, HRIFont, barcodeCharset, msgDescription);
            }
            else
            {
                // Defaults for QR codes are module size 4, error correction 2 and alignment 1,
                // each replaced by its attribute when present.
                int Dim = string.IsNullOrEmpty(attributes[attrNameDim]) ? 4 : int.Parse(attributes[attrNameDim]);
                int ECor = string.IsNullOrEmpty(attributes[attrNameECor]) ? 2 : int.Parse(attributes[attrNameECor]);
                int Alignment = string.IsNullOrEmpty(attributes[attrNameAlignment]) ? 1 : int.Parse(attributes[attrNameAlignment]);

                SendPrintQRCodeCommand(QRModel, barcodeTypeValue, barcode, Alignment, Dim, ECor, msgDescription);
            }

            Utils.Trc("FiscalPrinterEpsonFP90III.PrinterFP90III.WriteBarcodeToPrinter - exit");
        }

        public virtual void SendPrintBarCodeCommand(byte QRModel, BarcodeType barcodeType, string barcode, int positionInPoint, int Wmax, int barHeight, int barcodeHRI, int HRIFont, string barcodeCharset, string comment)
        {
            int barType = GetBarcodeTypeValueForPrintCommands(barcodeType, QRModel);

            // A type value below 10 uses the short 1071 frame: operator code, one type digit and
            // the data. Every other type uses the full 1075 frame with position, width, height,
            // HRI, font, the 3-digit type and the charset.
            string msg = (barType < 10) ?
                "1071" + PrinterOperatorCode + barType.ToString() + barcode
                : string.Format("1075{0}{1:000}{2}{3}{4}{5}00{6}{7}{8}",
                PrinterOperatorCode,
                positionInPoint,//m[3:6] POS - Barcode printing position (n): 999999999994 - 9999999999969 (units: 0.375 mm)
                Wmax,//m[7:10] Wmax - Maximum barcode width : 062 - 350 (units: 0.375mm)
                barHeight,//m[11:14] Height - Barcode height(mm) : 0004-0255 (units: 1 mm) 
                barcodeHRI,//m[15] HRI - Select/cancel HRI printing : 0 to 3
                HRIFont,//m[16] HRI selection  : 0: Alphanumeric, 1: Kana, 2: By model
                barType,//m[17:19] BarType - Barcode type 
                barcodeCharset,//m[20] cs - Character set of the barcode data. 0£1£2£3 for "CODE128" only
                barcode);

            string responseFrame;
            MyConnection.SendFrame(msg, out responseFrame, 10000, Trl.T(comment));
        }

        /// <summary>
        /// Prints QR code to the device
        /// </summary>
        /// <param name="QRModel">The QR model.</param>
        /// <param name="barcodeType">Type of the barcode.</param>
        /// <param name="barcode">The barcode.</param>
        /// <param name="Alignment">m[4:6] Sets the QR code alignment.000: Standard, 001: Left, 002: Center, 003: Right</param>
        /// <param name="Dim">m[9:11] Sets the module size: dx. (The value n×0.375 mm (n×0.015") is sets.001-016 (Units: 1)</param>
        /// <param name="ECor">m[12] Sets the error correction level.n=0, 1, 2, 3   n=0: L,1: M,2: Q,3: H</param>
        /// <param name="comment"></param>
        public virtual void SendPrintQRCodeCommand(byte QRModel, BarcodeType barcodeType, string barcode, int Alignment, int Dim, int ECor, string comment)
        {
            // The QR frame is 1075 with a 3-digit alignment, a 0, a 3-digit module size, a 0, the
            // correction digit, 00, the type value and the data. Example: alignment 1, size 4,
            // correction 2 give "001", "0", "004", "0", "2".
            string msg = string.Format("1075{0}{1:000}0{2:000}0{3}00{4}{5}",
               PrinterOperatorCode,
               Alignment,//m[4:6]
               Dim,//m[9:11]
               ECor,//m[12]
               GetBarcodeTypeValueForPrintCommands(barcodeType, QRModel),//m[17:19]
               barcode);

            string responseFrame;
            MyConnection.SendFrame(msg, out responseFrame, 10000, Trl.T(comment));
        }

        internal int GetBarcodeTypeValueForPrintCommands(BarcodeType bt, byte QRModel)
        {
            int result;
            // Linear types listed here are sent as their own enum values. QR becomes 0x5B for
            // model 1 and 0x5C for any other model byte.
            switch (bt)
            {
                case BarcodeType.UPCA:
                case BarcodeType.UPCE:
                case BarcodeType.EAN8:
                case BarcodeType.EAN13:
                case BarcodeType.CODE39:
                case BarcodeType.ITF:
                case BarcodeType.CODABAR:
                case BarcodeType.UPCAEV:
                case BarcodeType.UPCEEV:
                case BarcodeType.EAN8EV:
                case BarcodeType.EAN13EV:
                case BarcodeType.CODE39EV:
                case BarcodeType.ITFEV:
                case BarcodeType.CODABAREV:
                case BarcodeType.CODE93:
                case BarcodeType.CODE128:
                    result = (int)bt;
                    break;
                case BarcodeType.QR:
                    result = QRModel == b2DModel1 ? 0x5B : 0x5C;
                    break;
                default:
                    // Any numeric type not listed ends up here and throws.
                    throw new ApplicationException("Missing type value for barcode type: " + bt.ToString());
            }
            return result;
        }

        // These are BarcodeType values for ESC-Mode Barcode-Printing Command.
        // See Programming Guide for FP-90 II Printers "Printing a Barcode Using ESC Mode", "GS H", "nL nH", GS k"
        protected BarcodeType ParseBarcodeType(string strBarcodeType, string barcode, out byte QRModel)
        {
            // CODE39 is the fallback for an unknown type name, and QRModel stays 0 unless a QR
            // name matches.
            BarcodeType result = BarcodeType.CODE39;
            QRModel = 0;
            switch (strBarcodeType)
            {
                case attrValueTypeEAN://ean bts - EAN 8/13 barcode
                    // EAN picks its variant from the data length: "12345678" gives EAN8, and
                    // anything longer than 8 characters, such as 13 digits, gives EAN13.
                    result = barcode.Length > 8 ? BarcodeType.EAN13 : BarcodeType.EAN8;
                    break;
                case attrValueTypeUPC://upc
                case attrValueTypeUPCA://upc-a
                    result = BarcodeType.UPCA;//UPC-A
                    break;
                case attrValueTypeUPCE://upc-e
                    result = BarcodeType.UPCE;//UPC-E
                    break;
                case attrValueTypeITF://itf
                    result = BarcodeType.ITF;//ITF
                    break;
                case attrValueTypeCodaBAR://codabar
                    result = BarcodeType.CODABAR;//Codabar
                    break;
                case attrValueTypeUPCAEV://upc-aev
                    result = BarcodeType.UPCAEV;//UPC-A-E/V
                    break;
                case attrValueTypeUPCEEV://upc-eev
                    result = BarcodeType.UPCEEV;//UPC-E-E/V
                    break;
                case attrValueTypeEANEV://eanev
                    result = barcode.Length > 8 ? BarcodeType.EAN13EV : BarcodeType.EAN8EV;//EAN-E/V 13/8
                    break;
                case attrValueTypeCode39EV://code39ev
                    result = BarcodeType.CODE39EV;//Code-39-E/V
                    break;
                case attrValueTypeITFEV://itfev
                    result = BarcodeType.ITFEV;//ITF-E/V
                    break;
                case attrValueTypeCodaBAREV://codabarev
                    result = BarcodeType.CODABAREV;//Codabar-E/V
                    break;
                case attrValueTypeCode93EV://code93ev
                case attrValueTypeCode93://code93
                    result = BarcodeType.CODE93;//Code-93
                    break;
                case attrValueTypeCode128EV://code128ev
                case attrValueTypeCode128://code128
                    result = BarcodeType.CODE128;//Code-128
                    break;
                case attrValueTypeQRCode1://qrcode1
                    QRModel = b2DModel1;// 49
                    result = BarcodeType.QR;
                    break;
                // The plain QR name and the model-1 name both give QR model 1; only the model-2
                // name selects model 2.
                case attrValueTypeQRCode://qr
                    QRModel = b2DModel1;// 49
                    result = BarcodeType.QR;
                    break;
                case attrValueTypeQRCode2://qrcode2
                    QRModel = b2DModel2;// 50
                    result = BarcodeType.QR;
                    break;
                default:
                    // Any other text is tried as a number and, if nonzero, cast straight to
                    // BarcodeType without a range check, so GetBarcodeTypeValueForPrintCommands
                    // can later reject it.
                    int intVal = SafeConvert.ToInt32(strBarcodeType);
                    if (intVal != 0)
                    {
                        result = (BarcodeType)intVal;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Maps each plain linear type, and its EV form, to the EV form; CODE93, CODE128, QR and
        /// any numeric type are returned unchanged.
        /// </summary>
        protected BarcodeType ConvertToEvBarcodeType(BarcodeType barcodeType)
        {
            //These are for ESC-Mode
            switch (barcodeType)
            {
                case BarcodeType.UPCA:
                case BarcodeType.UPCAEV:
                    barcodeType = BarcodeType.UPCAEV;
                    break;
                case BarcodeType.UPCE:
                case BarcodeType.UPCEEV:
                    barcodeType = BarcodeType.UPCEEV;
                    break;
                case BarcodeType.EAN8:
                case BarcodeType.EAN8EV:
                    barcodeType = BarcodeType.EAN8EV;
                    break;
                case BarcodeType.EAN13:
                case BarcodeType.EAN13EV:
                    barcodeType = BarcodeType.EAN13EV;
                    break;
                case BarcodeType.CODE39:
                case BarcodeType.CODE39EV:
                    barcodeType = BarcodeType.CODE39EV;
                    break;
                case BarcodeType.ITF:
                case BarcodeType.ITFEV:
                    barcodeType = BarcodeType.ITFEV;
                    break;
                case BarcodeType.CODABAR:
                case BarcodeType.CODABAREV:
                    barcodeType = BarcodeType.CODABAREV;
                    break;
            }
            return barcodeType;
        }


		#endregion

        #endregion
    }
}
