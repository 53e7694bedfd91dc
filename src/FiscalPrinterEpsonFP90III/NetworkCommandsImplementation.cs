/*
 * Drives a fiscal printer over the network by building ePOS-Print XML documents and sending them
 * over SOAP, plus a few raw frame commands. All state is borrowed from the wrapped FiscalDevice,
 * and the working XML document is stored on the NetBaseDeviceConnection the constructor installs.
 * The Open* methods replace that document and the Begin* and Send* methods append elements to it.
 * PerformClosingBillFinalOperations, PrintNotFiscalDocument, SendPrinterLogosToFPMate and
 * SendCloseNonFiscalBillCommand close the document and transmit it. A receipt should therefore be
 * opened first, filled, and then closed by one of these senders, because every append works on
 * whatever document is current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using QUAVORIX.DbHelper;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.Debug;
using FiscalPrinterEpsonFP90III.Enums;
using QUAVORIX.Translation;
using Trace = QUAVORIX.Debug.Trace;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Common network methods accross all models
    /// </summary>
    public class NetworkCommandsImplementation : INetworkCommands
    {
        /// <summary>
        /// Keeps the address given to the constructor so IPAddress can return it without asking the
        /// connection.
        /// </summary>
        string valueOfIPAddress;
        /// <summary>
        /// The fiscal device to which NetworkCommands refer
        /// </summary>
        protected FiscalDevice myDevice;


        public NetworkCommandsImplementation(FiscalDevice myDevice, string IPAddress)
        {
            // Must be assigned before the connection is built, because Name reads
            // myDevice.InternalName.
            this.myDevice = myDevice;

            // Replaces the device's connection with a network one. MyNetBaseConnection and
            // EPOSPrintDocument rely on this object still being the device's connection.
            myDevice.MyConnection = new NetBaseDeviceConnection(myDevice.InternalOwner, Name, IPAddress);

            // Returned unchanged by IPAddress; the connection was already given its own copy of
            // the address.
            valueOfIPAddress = IPAddress;

        }


        /// <summary>
        /// Casts the device's current connection. If anything later sets MyConnection to a
        /// connection of another type, this cast throws InvalidCastException, and so does every
        /// method that builds or sends XML.
        /// </summary>
        public NetBaseDeviceConnection MyNetBaseConnection { get { return (NetBaseDeviceConnection)MyConnection; } }

        /// <summary>
        /// Document that collect ePOSPrint string commands to be sent
        /// </summary>
        public XmlDocument EPOSPrintDocument
        {
            // The document lives on the connection, not here, so it is shared with any other code
            // that holds the same connection.
            get { return MyNetBaseConnection.ePOSPrintDocument; }
            // Setting null is allowed, but later Begin*, Send* and close calls then pass a null
            // document to the helper.
            set { MyNetBaseConnection.ePOSPrintDocument = value; }
        }

        public String IPAddress { get { return valueOfIPAddress; } }

        #region Properties

        /// <summary>
        /// The properties in this region forward to the wrapped device on each read, so they always
        /// reflect its current state.
        /// </summary>
        BaseDeviceConnection MyConnection { get { return myDevice.MyConnection; } }
        bool InvoicesEnabled { get { return myDevice.InvoicesEnabled; } }
        string CpuSwRelease { get { return myDevice.CpuSwRelease; } }
        string MfSwRelease { get { return myDevice.MfSwRelease; } }

        FiscalDeviceUtils Utils { get { return myDevice.Utils; } }
        QUAVORIX.FrontEnd.Devices.DevManager Owner { get { return myDevice.InternalOwner; } }

        /// <summary>
        /// Sets the invoices enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [my invoices enabled]; otherwise, <c>false</c>.
        /// </value>
        bool valueOfInvoicesEnabled { set { myDevice.ValueOfInvoicesEnabled = value; } }
        /// <summary>
        /// Numeric firmware releases used by InitPrinter's FP90III check, alongside the string
        /// releases used by the slip check.
        /// </summary>
        decimal CpuSwReleaseNumber { get { return myDevice.CpuSwReleaseNumber; } }
        decimal MfSwReleaseNumber { get { return myDevice.MfSwReleaseNumber; } }

        /// <summary>
        /// Sets a value indicating whether [firmware not suport invoice indirect].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [firmware not suport invoice indirect]; otherwise, <c>false</c>.
        /// </value>
        bool valueOfFirmwareNotSupportInvoiceIndirect { set { myDevice.valueOfFirmwareNotSupportInvoiceIndirect = value; } }
        FiscalDevice.PrinterType Type { get { return myDevice.Type; } }
        string PrinterOperatorCode { get { return myDevice.PrinterOperatorCode; } }
        string Name { get { return myDevice.InternalName; } }
        int CharsPerLine { get { return myDevice.InternalCharsPerLine; } }

        /// <summary>
        /// When true, the closing methods first append the raw ESC buffer to the document as a
        /// base64 graphic coupon.
        /// </summary>
        bool ShouldTransmitEscModeBuffer { get { return myDevice.ShouldTransmitEscModeBuffer; } }

        /// <summary>
        /// Only ToArray is called on this stream, so its position is not changed by this class.
        /// </summary>
        MemoryStream escModeBuffer { get { return myDevice.escModeBuffer; } }

        bool ManagesDirectInvoices { get { return myDevice.ManagesDirectInvoices; } }
        bool InvoicesForcedCompatibility { get { return myDevice.InvoicesForcedCompatibility; } }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Forwards to the device. indexOffset becomes the logo slot number;
        /// SendPrinterLogosToFPMate passes i + 1.
        /// </summary>
        MemoryStream ConvertBitmapToNVRaster(Bitmap[] bitmaps, int indexOffset) { return myDevice.ConvertBitmapToNVRaster(bitmaps, indexOffset); }

        /// <summary>
        /// Maps the barcode type, and for QR codes the model, to the numeric code passed to the
        /// print helpers.
        /// </summary>
        int GetBarcodeTypeValueForPrintCommands(FiscalDevice.BarcodeType bt, byte QRModel) { return myDevice.GetBarcodeTypeValueForPrintCommands(bt, QRModel); }

        /// <summary>
        /// With useAccent true, as every caller here passes, accented characters are handled by the
        /// device's conversion.
        /// </summary>
        string ConvertString(string line, bool useAccent) { return myDevice.InternalConvertString(line, useAccent); }
        /// <summary>
        /// Pages of slip text that PrintNotFiscalDocument splits into lines and sends as fiscal
        /// document lines.
        /// </summary>
        List<StringBuilder> pagesBuffer { get { return myDevice.InternalPagesBuffer; } }


        /// <summary>
        /// Calls QueryClosingNumber in the FiscalDevice
        /// </summary>
        /// <returns></returns>
        int QueryClosingNumber() { return myDevice.QueryClosingNumber(); }

        /// <summary>
        /// Calls QueryFiscalTurnover in the FiscalDevice
        /// </summary>
        /// <returns></returns>
        decimal QueryFiscalTurnover() { return myDevice.QueryFiscalTurnover(); }

        /// <summary>
        /// Closing number recorded by the device for the last period; maySkipPrinterFiscalReset
        /// compares it with a fresh query.
        /// </summary>
        int lastPeriodClosingNumber { get { return myDevice.lastPeriodClosingNumber; } }

        /// <summary>
        /// Pads or cuts text to a given width using the device's own rules; PrintNonFiscalText uses
        /// the line width.
        /// </summary>
        string FormatString(string strValue, int length) { return myDevice.FormatString(strValue, length); }

        /// <summary>
        /// Inits the printer.
        /// </summary>
        /// <remarks>
        /// If there is a problem during initialization, we just ignore it for now,
        /// so the methods are consistent with the serial line interface
        /// </remarks>
        public void InitPrinter(BLogic bl)
        {
            // Stored even when there is no connection, so the business logic is attached before
            // any early exit.
            myDevice.BL = bl;

            // Without a connection nothing is sent and neither firmware flag is changed.
            if (MyConnection != null)
            {
                string szReply;

                // Replies from these setup frames are read into szReply but never checked, so a
                // failed frame does not stop initialization.
                MyConnection.SendFrame("4014041", out szReply, FiscalDevice.MyTimeOut, Trl.T("Enables printer operators"));
                MyConnection.SendFrame("4014050", out szReply, FiscalDevice.MyTimeOut, Trl.T("No operators password"));
                MyConnection.SendFrame("4014110",
                    out szReply, FiscalDevice.MyTimeOut, Trl.T("Send low paper Error"));

                // Configures operators 1 to 12, one frame each.
                for (int i = 1; i <= 12; i++)
                {
                    // For i = 3 the frame is "401303" followed by "Operator 3" padded to 20
                    // characters with spaces, then eight zeros.
                    MyConnection.SendFrame(string.Format("4013{0:d2}{1}00000000",
                        i, string.Format("Operator {0}", i).PadRight(20, ' ')),
                        out szReply, FiscalDevice.MyTimeOut, string.Format(Trl.T("Configuring printer operator") + " {0}", i));
                }

                // attenzione ai controlli della versione firmware
                if (InvoicesEnabled && (CpuSwRelease.CompareTo("003.00D") < 0 || MfSwRelease.CompareTo("004.0") < 0))
                {
                    // Invoices are turned off on the device and the user is shown an error naming
                    // the minimum CPU and MF releases. Either release below its minimum triggers
                    // this; for example CPU "003.00C" compares lower than "003.00D".
                    Utils.Log("SlipPrinter not yet implemented via network");
                    valueOfInvoicesEnabled = false;
                    Owner.MsgError(Trl.T("La funzionalità di stampante slip non è disponibile via rete;\nSe è necessario usare questa funzionalità, connettere la stampante mediante cavo seriale,\noppure fare aggiornare il firmware della stampante con una versione pari o successiva alla {0}(CPU) {1}(MF)", "003.00D", "004.0"));
                }

                // Applies only to the FP90III type. For example, CPU 4.00 with MF 4.00 is below
                // 4.01, so the flag is set even though MF meets its minimum.
                if (Type == FiscalDevice.PrinterType.FP90III &&
                    (CpuSwReleaseNumber < 4.01m || MfSwReleaseNumber < 4.00m))
                {
                    Utils.Trc("La stampante non ha la versione minima necessaria per stampare le fatture libere da scontrino via rete");
                    valueOfFirmwareNotSupportInvoiceIndirect = true;
                }

            }
        }
        /// <summary>
        /// Print a non-fiscal text on the receipt.
        /// </summary>
        /// <param name="line">The line.</param>
        public void PrintNonFiscalText(string line)
        {
            // The comment is passed to the helper along with the command; it is not printed.
            string comment = string.Format("{0}: Printer operator {1} printing text {2}", Name, PrinterOperatorCode, line);

            // Converts accents first and then fits the result to CharsPerLine, so the width
            // applies to the converted text.
            String preLinea = FormatString(this.ConvertString(line, true), this.CharsPerLine);

            // Appends to the current document, so a non-fiscal receipt must already be open.
            EPOSPrintXMLHelper.PrintNormal(this.EPOSPrintDocument, this.PrinterOperatorCode, 1, preLinea, comment);

        }

        /// <summary>
        /// Begins a fiscal receipt.
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public bool BeginFiscalReceipt(string comment)
        {
            // Appends the begin element to the document that OpenFiscalReceipt created. It returns
            // true when the helper returns a non-null result.
            return EPOSPrintXMLHelper.BeginFiscalReceipt(EPOSPrintDocument, PrinterOperatorCode, comment) != null;
        }

        /// <summary>
        /// Opens a fiscal receipt
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public bool OpenFiscalReceipt(string comment)
        {
            // Starts a new document and discards any commands that had not been sent.
            EPOSPrintDocument = EPOSPrintXMLHelper.OpenFiscalReceipt(PrinterOperatorCode, comment);
            return EPOSPrintDocument != null;
        }


        /// <summary>
        /// Opens a direct invoice
        /// </summary>
        public bool OpenDirectInvoice(string invoiceNum, string[] customer, string[] header, string comment)
        {
            // Like OpenFiscalReceipt, this replaces the current document, with the invoice number,
            // customer and header lines given.
            EPOSPrintDocument = EPOSPrintXMLHelper.OpenDirectInvoice(PrinterOperatorCode, invoiceNum, customer, header, comment);

            return EPOSPrintDocument != null;
        }

        /// <summary>
        /// Switches to credit note.
        /// </summary>  
        public void SwitchToCreditNote()
        {
            // SelectSingleNode takes only the first child of the root named beginFiscalReceipt.
            XmlNode nodoPrimaBeginFiscalReceipt = EPOSPrintDocument.DocumentElement.SelectSingleNode("beginFiscalReceipt");

            // If the element is missing, for example when BeginFiscalReceipt was not called, the
            // document is left as it is.
            if (nodoPrimaBeginFiscalReceipt != null)
            {
                // Removing the begin element is the whole switch; the rest of the document is
                // kept.
                EPOSPrintDocument.DocumentElement.RemoveChild(nodoPrimaBeginFiscalReceipt);
            }
        }

        /// <summary>
        /// Performs the closing bill final operations.
        /// </summary>
        /// <returns></returns>
        public void PerformClosingBillFinalOperations(string commentClose, out int transNum)
        {
            // Stays 0 if the SOAP call fails or the reply carries no receipt number.
            transNum = 0;

            // Appended before the close element so the ESC data falls inside the receipt.
            if (ShouldTransmitEscModeBuffer)
            {
                EPOSPrintXMLHelper.PrintGraphicCoupon(EPOSPrintDocument, PrinterOperatorCode,
                    EPOSPrintXMLHelper.GraphicFormat.R, Convert.ToBase64String(escModeBuffer.ToArray()),
                    String.Format("{0}: Sending ESC mode commands encoded as base64 string", Name));
            }

            // In tutti i casi, anche per SRC transazione
            EPOSPrintXMLHelper.CloseFiscalReceipt(EPOSPrintDocument, PrinterOperatorCode, commentClose);

            // The timeout grows with the document size in blocks of 8000 characters.
            int timeOut = FiscalDevice.MyTimeOut;

            // For example, 20000 characters gives 20000 / 8000 + 1 = 3 and so three times the base
            // timeout; a document of exactly 8000 characters keeps the base timeout.
            if (EPOSPrintDocument.InnerXml.Length > 8000)
            {
                timeOut *= (EPOSPrintDocument.InnerXml.Length / 8000) + 1;
            }

            XmlDocument xmlResponse;
            // The response is read only when the send reports success.
            if (MyNetBaseConnection.SOAPSendCommand(EPOSPrintDocument.InnerXml, out xmlResponse, timeOut))
            {
                // Matches the SOAP Body by its qualified name, so the reply must use the soapenv
                // prefix for the number to be found.
                XmlNode nodoNumeroRichiesta = xmlResponse.DocumentElement != null ? xmlResponse.DocumentElement.SelectSingleNode("*[name() = 'soapenv:Body']/response/addInfo/fiscalReceiptNumber") : null;
                if (nodoNumeroRichiesta != null)
                {
                    // The receipt number is the inner text of the fiscalReceiptNumber element.
                    transNum = SafeConvert.ToInt32(nodoNumeroRichiesta.InnerXml);
                }
            }
        }

        /// <summary>
        /// Locks the printer for fiscal reset.
        /// </summary>
        /// <returns></returns>
        public bool LockPrinterForFiscalReset()
        {
            // Starts true, so if the status frame gets no usable reply the printer is treated as
            // lockable.
            bool bOk = true;

            string reply;

            // Uses a fixed 1000 ms timeout instead of FiscalDevice.MyTimeOut.
            MyConnection.SendFrame("421443", out reply, 1000, Trl.T("QUAVORIX checking lock status of shared net printer for fiscal reset"));

            // Only a reply that echoes the six-character command is read further; any other reply
            // leaves the result true.
            if (reply != null && reply.Length >= 6 && reply.Substring(0, 6) == "421443")
            {
                // A seventh character other than "1" leads to the lock frame. A "1", or a reply of
                // exactly six characters, goes to the else branch.
                if (reply.Length >= 7 && reply.Substring(6, 1) != "1")
                {
                    // The reply variable is reused, so the check below reads the lock reply, not
                    // the status reply.
                    MyConnection.SendFrame("4014431", out reply, 1000, Trl.T("QUAVORIX locking of shared net printer for fiscal reset"));

                    if (reply != null && reply.Length >= 4)
                    {
                        // Success means the lock reply starts with "4014"; a reply shorter than
                        // four characters leaves bOk true.
                        bOk = reply.Substring(0, 4) == ("401443").Substring(0, 4);
                    }
                }
                else
                {
                    // Already flagged in the status reply, so locking is refused.
                    bOk = false;
                }
            }

            return bOk;
        }


        /// <summary>
        /// Prints the not fiscal document.
        /// </summary>
        /// <param name="docData"></param>
        /// <returns></returns>
        public void PrintNotFiscalDocument(SlipPrinterPrinterData docData, string commentOpen, string commentClose)
        {
            // The open helper and the close helper chosen below must match. Both use the same test
            // on ManagesDirectInvoices and InvoicesForcedCompatibility, written negated here.
            EPOSPrintDocument = !ManagesDirectInvoices && !InvoicesForcedCompatibility ?
                EPOSPrintXMLHelper.OpenFreeInvoiceFromTicket(PrinterOperatorCode, docData.Total, commentOpen) :
                EPOSPrintXMLHelper.OpenFreeInvoice(PrinterOperatorCode, docData.Total, commentOpen);

            // Every page is split on '\n' and each piece becomes one fiscal document line,
            // including empty pieces left by a trailing newline.
            foreach (var page in pagesBuffer)
            {
                foreach (var line in page.ToString().Split('\n'))
                {
                    EPOSPrintXMLHelper.PrintFiscalDocumentLine(EPOSPrintDocument, PrinterOperatorCode, 1, line, null);
                }
            }

            // Same condition as the open above, so a free invoice closes as a free invoice and a
            // ticket-based one closes as ticket-based.
            if (ManagesDirectInvoices || InvoicesForcedCompatibility)
            {
                EPOSPrintXMLHelper.CloseFreeInvoice(EPOSPrintDocument, PrinterOperatorCode, commentClose);
            }
            else
            {
                EPOSPrintXMLHelper.CloseFreeInvoiceFromTicket(EPOSPrintDocument, PrinterOperatorCode, commentClose);
            }

            // The base timeout is multiplied by the page count, for example three times for three
            // pages; with no pages it stays as it is.
            int timeOut = FiscalDevice.MyTimeOut;

            if (pagesBuffer.Count > 0) timeOut *= pagesBuffer.Count;

            XmlDocument printerCommandResponse;
            // The response and the success flag are both ignored, so this method does not report
            // failures.
            MyNetBaseConnection.SOAPSendCommand(EPOSPrintDocument.InnerXml, out printerCommandResponse, timeOut);
        }

        /// <summary>
        /// Stores the logos in bitmaps
        /// </summary>
        /// <param name="bitmaps">The bitmaps.</param>
        /// <returns></returns>
        public bool StoreBitmapsFiscal(Bitmap[] bitmaps)
        {
            // Only forwards, so the result is the one from SendPrinterLogosToFPMate.
            return SendPrinterLogosToFPMate(bitmaps);
        }

        /// <summary>
        /// Sends logo to printers
        /// </summary>
        /// <param name="bitmaps">The bitmaps to be downloaded.</param>
        public bool SendPrinterLogosToFPMate(Bitmap[] bitmaps)
        {
            // Stays false unless the SOAP send is reached and succeeds.
            bool bOk = false;
            System.Diagnostics.Stopwatch sw = null;
            try
            {
                // Times the two phases, composing and sending, separately; see the Restart below.
                sw = new Stopwatch();
                sw.Start();

                // Replaces any pending document, so unsent commands are lost before the logo job
                // is built.
                EPOSPrintDocument = EPOSPrintXMLHelper.OpenNonFiscalReceipt(PrinterOperatorCode,
                    String.Format("{0}: printer operator {1} Open non fiscal document for logo bitmaps", Name, PrinterOperatorCode));

                // The begin and the text lines are appended to the document opened just above.
                BeginNonFiscalReceipt(String.Format("operator {0}", PrinterOperatorCode));

                PrintNonFiscalText("AGGIORNAMENTO IMMAGINI...");

                // The header bitmap is applied once for each location in this list.
                List<EPOSPrintXMLHelper.GraphicLocation> locations = new List<EPOSPrintXMLHelper.GraphicLocation>() { EPOSPrintXMLHelper.GraphicLocation.ReceiptHeader };

                // Sends index 0 with no data at every location, using Set15, before any bitmap is
                // uploaded.
                EPOSPrintXMLHelper.SetLogo(EPOSPrintDocument, EPOSPrintXMLHelper.GraphicLocation.All, 0, EPOSPrintXMLHelper.GraphicOption.Set15, EPOSPrintXMLHelper.GraphicFormat.R, null,
                    String.Format("{0}: printer operator {1} Clear logo printed at location {2}", Name, PrinterOperatorCode, EPOSPrintXMLHelper.GraphicLocation.All));

                MemoryStream nvRaster = null;

                // One array of length one is reused, so the converter gets a single bitmap on each
                // pass.
                Bitmap[] singleBmpArray = new Bitmap[1];

                // An empty array still sends the clear command and the two text lines.
                for (int i = 0; i < bitmaps.Length; i++)
                {
                    bool isHeaderLogo = (i == 0);

                    singleBmpArray[0] = bitmaps[i];

                    // Bitmap i goes into slot i + 1, so bitmaps[0] becomes slot 1.
                    nvRaster = ConvertBitmapToNVRaster(singleBmpArray,i + 1);

                    // Disposes each raster at the end of its pass, after its base64 copy has been
                    // put into the XML.
                    using (nvRaster)
                    {
                        if (isHeaderLogo)
                        {
                            foreach (EPOSPrintXMLHelper.GraphicLocation location in locations)
                            {
                                // For the first location the Set option is used with the raster
                                // data attached; other locations would get Upload with no data.
                                bool isReceiptLogo = (location == locations[0]);

                                // The header bitmap is both stored and assigned to the location in
                                // one command.
                                EPOSPrintXMLHelper.SetLogo(EPOSPrintDocument, location, i + 1,
                                                isReceiptLogo ? EPOSPrintXMLHelper.GraphicOption.Set : EPOSPrintXMLHelper.GraphicOption.Upload,
                                                EPOSPrintXMLHelper.GraphicFormat.R,
                                                isReceiptLogo ? Convert.ToBase64String(nvRaster.ToArray()) : null,
                                                String.Format("{0}: printer operator {1} Set logo printed at location {2}", Name, PrinterOperatorCode, location));
                            }
                        }
                        else
                        {
                            // Bitmaps after the first are only uploaded to printer memory with
                            // their slot number and are not assigned to a location.
                            EPOSPrintXMLHelper.SetLogo(EPOSPrintDocument, EPOSPrintXMLHelper.GraphicLocation.All, i + 1, EPOSPrintXMLHelper.GraphicOption.Upload, EPOSPrintXMLHelper.GraphicFormat.R,
                                    Convert.ToBase64String(nvRaster.ToArray()),
                                    String.Format("{0}: printer operator {1} Load bitmap into printer memory", Name, PrinterOperatorCode));
                        }
                    }
                }

                PrintNonFiscalText("...AGGIORNAMENTO IMMAGINI TERMINATO");

                EPOSPrintXMLHelper.CloseNonFiscalReceipt(EPOSPrintDocument, PrinterOperatorCode,
                    String.Format("{0}: printer operator {1} Close non fiscal document for logo bitmaps", Name, PrinterOperatorCode));

                // Time spent building the XML, logged before the clock is restarted for the send.
                Utils.Trc("Logos message composed in {0} ms", sw.ElapsedMilliseconds);

                // Restart resets the elapsed time to zero, so the next trace shows the send time
                // only.
                sw.Restart();

                XmlDocument printerCommandResponse;
                // Uses a fixed 180000 ms timeout because the document carries every raster in
                // base64.
                bOk = MyNetBaseConnection.SOAPSendCommand(EPOSPrintDocument.InnerXml, out printerCommandResponse, 180000);

                Utils.Trc("Logos message sent to printer in {0} ms", sw.ElapsedMilliseconds);

                //Questo perchè la stampante memorizza impostazione stampa centrato e non la ripristina all'accensione
                string replyCentro;
                // Sent whether or not the SOAP send succeeded. The number is formatted to three
                // digits, giving "401522001".
                MyConnection.SendFrame("401522" + string.Format("{0:000}",1), out replyCentro, FiscalDevice.MyTimeOut, Trl.T("Centred logo"));

            }
            catch (Exception exc)
            {
                // Exceptions are logged and not rethrown. If one happens after the send, bOk keeps
                // the send result.
                Utils.LogException(exc, null);
            }
            finally
            {
                // sw can be null only if the Stopwatch constructor itself threw.
                if (sw != null)
                    sw.Stop();
            }
            // Reports the SOAP send result only; the frame sent afterwards does not change it.
            return bOk;
        }
        /// <summary>
        /// Apre il documento non fiscale con comando specifico
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public bool OpenNonFiscalReceipt(string comment)
        {
            // Like the other Open methods, this replaces the current document.
            EPOSPrintDocument = EPOSPrintXMLHelper.OpenNonFiscalReceipt(PrinterOperatorCode, comment);
            return EPOSPrintDocument != null;
        }


        /// <summary>
        /// Apre un documento non fiscale
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public bool BeginNonFiscalReceipt(string comment)
        {
            // Appends to the current document, so OpenNonFiscalReceipt must come first.
            return EPOSPrintXMLHelper.BeginNonFiscalReceipt(EPOSPrintDocument, PrinterOperatorCode, comment) != null;
        }

        /// <summary>
        /// Sends the command to close the non fiscal bill
        /// </summary>
        public void SendCloseNonFiscalBillCommand(String comment)
        {
            // Used only by the frame-based retry path below.
            bool isOk = false;

            // The ESC buffer is appended before the document is checked for null or emptiness.
            if (ShouldTransmitEscModeBuffer)
            {
                EPOSPrintXMLHelper.PrintGraphicCoupon(EPOSPrintDocument, PrinterOperatorCode,
                    EPOSPrintXMLHelper.GraphicFormat.R, Convert.ToBase64String(escModeBuffer.ToArray()),
                    String.Format("{0}: Sending ESC mode commands encoded as base64 string", Name));
            }

            // If a document exists, the receipt is closed through XML. Otherwise it is closed with
            // raw frames.
            if (EPOSPrintDocument != null && !String.IsNullOrEmpty(EPOSPrintDocument.InnerXml))
            {
                EPOSPrintXMLHelper.CloseNonFiscalReceipt(EPOSPrintDocument, PrinterOperatorCode, comment);
                XmlDocument printerCommandResponse;
                // Fixed 15000 ms timeout. The response is ignored.
                MyNetBaseConnection.SOAPSendCommand(EPOSPrintDocument.InnerXml, out printerCommandResponse, 15000);
            }
            else
            {
                // retryCounter++ < 3 passes for counter values 0, 1 and 2, so at most three close
                // attempts are made.
                int retryCounter = 0;
                while (!isOk && retryCounter++ < 3)
                {
                    string reply;
                    // Each attempt waits up to 20000 ms. The frame is "1065" followed by the
                    // operator code.
                    isOk = MyNetBaseConnection.SendFrame("1065" + PrinterOperatorCode, out reply, 20000, Trl.T(comment));
                    // The status is queried only when the reply starts with "ERR"; any other
                    // failure just moves on to the next attempt.
                    if (!isOk && reply != null && reply.StartsWith("ERR"))
                    {
                        string statusReply = string.Empty;

                        // SendFrameNoCheck is used so that the status reply is returned for
                        // inspection.
                        MyNetBaseConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out statusReply, FiscalDevice.MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));
                        // Length must be over 19 so that characters 16 and 19 can be read safely.
                        if (statusReply != null && statusReply.StartsWith("1074") && statusReply.Length > 19)
                        {
                            // These assignments change static fields on FiscalDevice, so they
                            // affect every later use of the device.
                            if (statusReply[16] == '0')
                            {
                                FiscalDevice.MaxRetrycounter = 1;
                                FiscalDevice.FlagRispostaNear = false;
                            }

                            // Logs the full status reply on every error before deciding what to
                            // do.
                            Trace.Trc("Error on CloseNonFiscalBill, Check status : {0}", statusReply);

                            // Stato non scontrino emesso
                            if (statusReply[19] == '1')
                            {
                                // A '1' at index 19 means the close is taken as done, and the loop
                                // ends without another attempt.
                                Trace.Trc("NonFiscalBill Already Closed, continue!!!");
                                isOk = true;
                                break;
                            }
                            else
                            {
                                // Without a break here, the flagDocFiscalOK check below still runs
                                // before the next attempt.
                                Trace.Trc("NonFiscalBill Not Yet Closed, retry!!!");
                            }
                            // Forzo il reset degli stati in val pagamento
                            if (FiscalDevice.flagDocFiscalOK)
                            {
                                // When the static flagDocFiscalOK is set, a "1088" frame is sent
                                // and the close is treated as successful.
                                Trace.Trc("FiscalBill Closed, try reset printer and exit!!!");

                                string msg;
                                // Uses the static FiscalDevice.MyInstance, not myDevice, for both
                                // the connection and the operator code.
                                FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck("1088" + FiscalDevice.MyInstance.PrinterOperatorCode, out msg, FiscalDevice.MyTimeOut, string.Format("Printer operator {0} reset printer", FiscalDevice.MyInstance.PrinterOperatorCode));
                                isOk = true;
                                break;
                            }

                        }
                    }
                }
            }
        } // SendCloseNonFiscalBillCommand

        /// <summary>
        /// Sends the text command.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="rowType">Type of the row.</param>
        /// <param name="fontAttributes">The font attributes.</param>
        /// <param name="index">The index.</param>
        /// <returns></returns>
        public bool SendTextCommand(string message, string comment, FiscalDevice.RowTypes rowType, FiscalDevice.EpsonFontAttributes fontAttributes, int index)
        {
            // Appends one receipt message line of the given row type, index and font; nothing is
            // sent yet.
            EPOSPrintXMLHelper.PrintRecMessage(EPOSPrintDocument, PrinterOperatorCode, rowType, index, fontAttributes, message, comment);

            // Always returns true; the helper's result is not checked.
            return true;
        }

        /// <summary>
        /// Sends the article command.
        /// </summary>
        /// <param name="description">The description.</param>
        /// <param name="quantity">The quantity.</param>
        /// <param name="totalPrice">The total price.</param>
        /// <param name="department">The department.</param>
        /// <param name="justification">The justification.</param>
        public void SendArticleCommand(string description, decimal quantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
        {
            // Appends a sale line to the open fiscal receipt; the values reach the printer only
            // when the receipt is closed.
            EPOSPrintXMLHelper.PrintRecItem(EPOSPrintDocument, PrinterOperatorCode, description, quantity, totalPrice, department, justification, comment);
        }

        /// <summary>
        /// Sends the returned article command.
        /// </summary>
        /// <param name="fmtQtyDesc"></param>
        /// <param name="returnQuantity">The return quantity.</param>
        /// <param name="totalPrice">The total price.</param>
        /// <param name="department">The department.</param>
        /// <param name="justification">The justification.</param>
        public void SendReturnedArticleCommand(string fmtQtyDesc, decimal returnQuantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
        {
            // Appends a refund line; the description comes in already formatted with its quantity.
            EPOSPrintXMLHelper.PrintRecRefund(EPOSPrintDocument, PrinterOperatorCode, fmtQtyDesc, returnQuantity, totalPrice, department, justification, comment);
        }

        /// <summary>
        /// Sends the print discount supplement command.
        /// </summary>
        /// <param name="description">The description.</param>
        /// <param name="totalPrice">The total price.</param>
        /// <param name="supplementType">The type.</param>
        /// <param name="department">The department.</param>
        /// <param name="justification">The justification.</param>
        public void SendPrintDiscountSupplementCommand(string description, decimal totalPrice, FiscalDevice.DiscountSupplementType supplementType, int department, int justification, string comment)
        {
            // The supplement type passed to the helper decides whether the amount is a discount or
            // a surcharge.
            EPOSPrintXMLHelper.PrintRecAdjustment(EPOSPrintDocument, PrinterOperatorCode, supplementType, description, totalPrice, department, justification, comment);
        }

        /// <summary>
        /// Sends the print vat code command.
        /// </summary>
        /// <param name="vatCode">The vat code.</param>
        /// <param name="VATCodeMsg">The VAT code MSG.</param>
        public void SendPrintVATCodeCommand(string vatCode, string VATCodeMsg, string comment)
        {
            // Adds VATCodeMsg as a trailer message row at fixed index 99 with normal font; vatCode
            // is not passed on.
            EPOSPrintXMLHelper.PrintRecMessage(EPOSPrintDocument, PrinterOperatorCode, FiscalDevice.RowTypes.Trailer, 99, FiscalDevice.EpsonFontAttributes.Normal, VATCodeMsg, comment);
        }

        /// <summary>
        /// Sends the print bar code command.
        /// </summary>
        /// <param name="QRModel">The QR model.</param>
        /// <param name="barcodeType">Type of the barcode.</param>
        /// <param name="barcode">The barcode.</param>
        /// <param name="positionInPoint">The position in point.</param>
        /// <param name="Wmax">The wmax.</param>
        /// <param name="barHeight">Height of the bar.</param>
        /// <param name="barcodeHRI">The barcode HRI.</param>
        /// <param name="HRIFont">The HRI font.</param>
        /// <param name="barcodeCharset">The barcode charset.</param>
        public void SendPrintBarCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int positionInPoint, int Wmax, int barHeight, int barcodeHRI, int HRIFont, string barcodeCharset, string comment)
        {
            // Starts from the requested module width.
            int w = Wmax;
            // Both CODE39 variants are forced to width 1, whatever Wmax was.
            if (barcodeType == FiscalDevice.BarcodeType.CODE39 || barcodeType == FiscalDevice.BarcodeType.CODE39EV)
                w = 1;
            // Concatenazione Prefisso Charset con Barcode
            if (!String.IsNullOrEmpty(barcodeCharset))
            {
                // The charset prefix goes directly before the data with no separator; an empty or
                // null charset leaves the barcode unchanged.
                barcode = barcodeCharset + barcode;
            }
            // The barcode type is turned into its numeric code here and not by the caller.
            EPOSPrintXMLHelper.PrintBarCode(EPOSPrintDocument, PrinterOperatorCode, positionInPoint, w, barHeight, barcodeHRI, HRIFont, GetBarcodeTypeValueForPrintCommands(barcodeType, QRModel), barcode, comment);
        }
        /// <summary>
        /// Sends the print COD e code command.
        /// </summary>
        /// <param name="QRModel">The QR model.</param>
        /// <param name="barcodeType">Type of the barcode.</param>
        /// <param name="barcode">The barcode.</param>
        /// <param name="Alignment">The alignment.</param>
        /// <param name="Dim">The dim.</param>
        /// <param name="ECor">The e cor.</param>
        public void SendPrintQRCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int Alignment, int Dim, int ECor, string comment)
        {
            // Unlike the barcode command, no charset prefix or width change is applied here.
            EPOSPrintXMLHelper.PrintQRCode(EPOSPrintDocument, PrinterOperatorCode, Alignment, Dim, ECor, GetBarcodeTypeValueForPrintCommands(barcodeType, QRModel), barcode, comment);
        }

        /// <summary>
        /// Sends the print rec total command.
        /// </summary>
        /// <param name="pay">The pay.</param>
        /// <param name="paymentType">Type of the payment.</param>
        /// <param name="index">The index.</param>
        /// <param name="justification">The justification.</param>
        public void SendPrintRecTotalCommand(FiscalDevice.TmpPayment pay, int paymentType, int index, int justification, string commentPay)
        {
            // Converts the payment description with accents before it is sent; the amount is used
            // as given.
            EPOSPrintXMLHelper.PrintRecTotal(EPOSPrintDocument, PrinterOperatorCode, ConvertString(pay.Description, true), pay.Amount, paymentType, index, justification, commentPay);
        }

        /// <summary>
        /// Sends the print rec item adjustment.
        /// </summary>
        /// <param name="pay">The pay.</param>
        /// <param name="paymentType">Type of the payment.</param>
        /// <param name="department">The department.</param>
        /// <param name="justification">The justification.</param>
        public void SendPrintRecItemAdjustment(FiscalDevice.TmpPayment pay, int paymentType, int department, int justification, string commentPay)
        {
            // Same conversion as the total command, but sent as an item adjustment with a
            // department instead of an index.
            EPOSPrintXMLHelper.PrintRecItemAdjustment(EPOSPrintDocument, PrinterOperatorCode, ConvertString(pay.Description, true), pay.Amount, paymentType, department, justification, commentPay);
        }

        /// <summary>
        /// Sends the lottery code command.
        /// </summary>
        /// <param name="LotteryCode">The lottery code.</param>
        public void SendLotteryCodeCommand(string LotteryCode, string comment)
        {
            // The helper takes the lottery code before the operator code, unlike the other helpers
            // here.
            EPOSPrintXMLHelper.PrintLotteryCode(EPOSPrintDocument, LotteryCode, PrinterOperatorCode, comment);
        }

        /// <summary>
        /// Sends the direct IO command.
        /// </summary>
        /// <param name="cmd">The CMD.</param>
        /// <param name="data">The data.</param>
        public void SendDirectIOCommand(string cmd, string data, string comment)
        {
            // Appended without an operator code; cmd and data are passed to the helper as given.
            EPOSPrintXMLHelper.PrintDirectIO(EPOSPrintDocument, cmd, data, comment);
        }

        /// <summary>
        /// Gets a value indicating whether [may skip printer fiscal reset].
        /// </summary>
        /// <value>
        ///     <c>true</c> if [may skip printer fiscal reset]; otherwise, <c>false</c>.
        /// </value>
        /// <remarks> se vi è stata una transazione interrotta prima della prima emissione dello scontrino fiscale</remarks>
        public bool maySkipPrinterFiscalReset
        {
            // Every read queries the printer twice, so this getter is not cheap and can fail if
            // the printer does not answer.
            get
            {
                // Current closing number, compared with the one stored for the last period.
                int actualClosingNumber = QueryClosingNumber();

                // A turnover of zero means no fiscal amounts since the last closing.
                decimal total = QueryFiscalTurnover();

                // Traces every input so the decision can be rebuilt from the log.
                Trace.Trc("nonWorkingPeriod : {0}", FiscalDevice.MyInstance.NonWorkingPeriod);
                Trace.Trc("total : {0}", total);
                Trace.Trc("lastPeriodClosingNumber : {0}", lastPeriodClosingNumber);
                Trace.Trc("actualClosingNumber : {0}", actualClosingNumber);
                Trace.Trc("PerformZReport : {0}", NonWorkingPeriod.PerformZReport);

                // The same three conditions as the return value, computed only for the trace.
                bool a = (FiscalDevice.MyInstance.NonWorkingPeriod != NonWorkingPeriod.PerformZReport
                        && total == 0
                        && lastPeriodClosingNumber < actualClosingNumber);

                Trace.Trc("a : {0}", a);

                // Repeats the test above for a second trace entry.
                bool b = (FiscalDevice.MyInstance.NonWorkingPeriod != NonWorkingPeriod.PerformZReport
                        && total == 0
                        && lastPeriodClosingNumber < actualClosingNumber);

                Trace.Trc("b : {0}", b);

                // True only if the period is not set to PerformZReport, the turnover is zero and
                // the closing number has grown. For example, last 41, actual 42 and turnover 0
                // give true, while actual 41 gives false.
                return FiscalDevice.MyInstance.NonWorkingPeriod != NonWorkingPeriod.PerformZReport
                        && total == 0
                        && lastPeriodClosingNumber < actualClosingNumber;
            }
        }
        #endregion Methods
    }
}
