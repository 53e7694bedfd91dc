using System;
using System.Data;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Drawing;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;
using QUAVORIX.FrontEnd.Devices.SharedInterfaces;
using QUAVORIX.FrontEnd.BusinessLogic;
using QUAVORIX.FrontEnd.Devices.Interfaces;
using QUAVORIX.FrontEnd.UserInterface.Controls;
using QUAVORIX.FrontEnd.Terminal;
using QUAVORIX.DbHelper;
using QUAVORIX.Translation;
using QUAVORIX.Debug;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Define interface with Epson FP 90III Fiscal printer. 
    /// It implements following PlugIN interfaces : IFiscalPrinter, IDrawer, IDisplay, ISlipPrinter (if fiscal report invoices are enabled).
    /// Iplementation is based on communication over serial port or network.
    /// </summary>
    public partial class FiscalDevice : FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable
    {
        // called by startup
        #region internal methods
        internal void InitFiscalDevice()
        {
            if (MyConnection != null)
            {
                VoidOpenBills();
                // Controlla se è pieno il giornale elettronico, se non c'è spazio sufficiente
                // riscontra un errore costringendolo a fare un backup e a liberare la memoria MF
                int numClosings, numLines;
                CheckElectronicJournal(out numClosings, out numLines);

                // Asking printer serial number
                string MyResponse;
                MyConnection.SendFrame("3217" + PrinterOperatorCode, out MyResponse, MyTimeOut,
                        string.Format(Trl.T("Operator") + " {0} " + Trl.T("asking printer serial number"), PrinterOperatorCode));
                // Response string must have 18 chars length 
                // first-digit=M/I means it was programmed/customized
                // 2nd-digit is the model:6=FP90, 8=FP81
                // last 4 digits are the firmware release
                // following 2 digits are a check over the previous 2
                // followed by the 6 digits fp serial number
                if (MyResponse != null && MyResponse.Length >= 16)
                {
                    // The serial number is the four characters at offset 12 followed by the six at
                    // offset 6, so the last six characters of SerialNumber are the ones parsed as
                    // the registration number.
                    SerialNumber = MyResponse.Substring(12, 4) + MyResponse.Substring(6, 6);
                    // Convert.ToInt32 throws if those six characters are not all digits. A partial
                    // or corrupted response therefore stops initialisation here.
                    valueOfRegistrationNumber = Convert.ToInt32(SerialNumber.Substring(4, 6));
                }
                // FP90 is the fallback when none of the two-letter markers below is found. The
                // markers are tested in this order and the first match wins, so a response
                // containing more than one marker takes the earlier branch.
                valueOfType = PrinterType.FP90;
                // MyResponse is not null-checked here, unlike in the block above. A null reply
                // from SendFrame throws a NullReferenceException on this line.
                if (MyResponse.Contains("EM"))
                {
                    Name = "FP-90II";
                    valueOfType = PrinterType.FP90II;
                }
                else if (MyResponse.Contains("EO"))
                {
                    Name = "FP-81";
                    valueOfType = PrinterType.FP81;
                }
                else if (MyResponse.Contains("ER"))
                {
                    Name = "FP-H6000";
                    valueOfType = PrinterType.FPH6000;
                }
                else if (MyResponse.Contains("EX"))
                {
                    Name = "FP-81II";
                    valueOfType = PrinterType.FP81II;
                }
                else if (MyResponse.Contains("EY"))
                {
                    Name = "FP-90III";
                    valueOfType = PrinterType.FP90III;
                }
                else if (MyResponse.Contains("EB"))
                {
                    Name = "FP-81II";
                    valueOfType = PrinterType.FP81II;
                }
                else if (MyResponse.Contains("EC"))
                {
                    Name = "FP-90III";
                    valueOfType = PrinterType.FP90III;
                }

                if (isTR && MyResponse.Length >= 16)
                {
                    // In TR mode the serial number is rebuilt with TRType placed between two
                    // slices of the response. This replaces the value computed above, but the
                    // registration number parsed earlier is kept.
                    SerialNumber = MyResponse.Substring(14, 2) + MyInstance.TRType + MyResponse.Substring(12, 2) + MyResponse.Substring(6, 6);
                }

                // Single sttachable barcode does not work on FP81
                valueOfIsMultipleBarcodeEnabled = valueOfIsMultipleBarcodeEnabled && (Type != PrinterType.FP81);

                // Logged after the optional TR rebuild, so the log shows the serial number that is
                // actually used.
                Utils.Log("{0} serial number={1}", Name, SerialNumber);

                // Asking printer status
                MyConnection.SendFrame("1074" + PrinterOperatorCode, out MyResponse, MyTimeOut,
                        string.Format(Trl.T("Operator") + " {0} " + Trl.T("asking printer status"), PrinterOperatorCode));

                // Response string must have 21 chars length 
                // first 5 are work counter
                // following 5  is firmware version of SF
                //  0. is separator ('.' if fault code is 0, 'X' if MF disconnected, else error code)
                // following 5 is firmware version of MF
                // last sixteenth char is fault code, see manual
                _valueOfMfSwRelease = "";
                // Every later read checks the length first, because a short status reply must not
                // throw.
                if (MyResponse != null)
                {
                    // The SF firmware field is five characters at offset 6. For example, a reply
                    // whose characters 6 to 10 are "04.01" gives a CpuSwRelease of "04.01".
                    if (MyResponse.Length >= 11)
                        ValueOfCpuSwRelease = MyResponse.Substring(6, 5).Trim();
                    if (MyResponse.Length >= 16)
                    {
                        // The MF firmware field is five characters at offset 11. If the reply is
                        // shorter than 16 characters, MfSwRelease stays empty and the Substring(2,
                        // 1) call further down throws.
                        _valueOfMfSwRelease = MyResponse.Substring(11, 5).Trim();
                        // Index 16 is read after checking only for length 16 or more, so a reply
                        // of exactly 16 characters throws IndexOutOfRange. The error-detector
                        // reset happens only when the fault character is '0'.
                        if (MyResponse[16] == '0') // reset error detector
                        {
                            MaxRetrycounter = 1;
                            FlagRispostaNear = false;
                        }
                    }
                }

                Utils.Log("{0} SF Firmware version={1}, MF firmware version={2}", Name, CpuSwRelease, MfSwRelease);

                if (InvoicesEnabled)
                {
                    Owner.AddSlipPrinter(this);
                    Utils.Log("Added as SlipPrinter");
                }

                // The trim is repeated because CpuSwRelease may be assigned through a property
                // whose getter is not shown. The major version is the whole number before the dot.
                CpuSwRelease = CpuSwRelease.Trim();
                int cpuVerMajor = (int)CpuSwReleaseNumber;
                // Taking the third character of the MF release works only if that string has at
                // least three characters. An empty MfSwRelease throws here.
                int mfVerMinor = Convert.ToInt32(MfSwRelease.Substring(2, 1));
                // Startup is refused only when both conditions hold: the CPU major version is
                // below 3 and the MF digit equals 1.
                if (cpuVerMajor < 3 && mfVerMinor == 1)
                {
                    throw new Exception("Versione firmware stampante non valida.\nLa versione minima necessaria é la 3.00,\nla versione disponibile é " + CpuSwRelease);
                }
                // Invoice support depends on the model. The plain FP90 never gets it. The FP81 and
                // FP90II need at least 4.009, and the FP81II and FP90III need at least 4.001.
                // Below these thresholds, direct invoices are switched off and the
                // indirect-invoice flag is set.
                if (Type == PrinterType.FP90 ||
                    (CpuSwReleaseNumber < 4.009m && (Type == PrinterType.FP81 || Type == PrinterType.FP90II)) ||
                    (CpuSwReleaseNumber < 4.001m && (Type == PrinterType.FP81II || Type == PrinterType.FP90III)))
                {
                    if (DirectInvoicesEnabled)
                    {
                        Utils.Trc("La stampante non ha la versione minima necessaria per stampare le fatture dirette,\nla versione disponibile é " + CpuSwReleaseNumber);
                        _valueOfDirectInvoicesEnabled = false;
                    }
                    valueOfFirmwareNotSupportInvoiceIndirect = true;
                }
                #region protected NO FISCAL PRINTING
                // Non Fiscal Printing setting
                // -> Don't print a bill when the drawer is open
                MyConnection.SendFrame("4014030", out MyResponse, MyTimeOut, Trl.T("Don't print a bill when the drawer is open"));
                // -> send low paper Error
                MyConnection.SendFrame("4014110", out MyResponse, MyTimeOut, Trl.T("Send low paper Error"));
                // -> No subtotal is necessary
                MyConnection.SendFrame("4014130", out MyResponse, MyTimeOut, Trl.T("No subtotal is necessary"));
                // -> The drawer is not open automatically
                MyConnection.SendFrame("4014260", out MyResponse, MyTimeOut, Trl.T("The drawer is not open automatically"));
                // -> Java POS protocol active
                MyConnection.SendFrame("4014291", out MyResponse, MyTimeOut, Trl.T("Java POS protocol active"));
                //Attivazione near end sensor su stampante fiscale
        
                if (NearEndReceipts>0)
                {
                    // The near-end paper sensor is enabled only when a positive receipt threshold
                    // is configured. Otherwise the printer setting is left as it is.
                    MyConnection.SendFrame("4014521", out MyResponse, MyTimeOut, Trl.T("Setting Low paper warning sensor"));
                }
                #endregion

                #region Documento commerciale
                //disabilita NTP-Time Synchronization
                if (!String.IsNullOrEmpty(MyInstance.TRType) && (
                    (MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m) ||
                    (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04m)
                ))
                {
                    // NTP and daylight-saving time are turned off only on firmware at or above the
                    // threshold for each TR type. decimal.Parse throws if CpuSwRelease is not
                    // numeric in the invariant culture.
                    MyConnection.SendFrame("4014140", out MyResponse, MyTimeOut, Trl.T("(NTP) Network Time Protocol off"));
                    MyConnection.SendFrame("4014340", out MyResponse, MyTimeOut, Trl.T("daylight saving time off"));
                }
                #endregion

                #region setting when rt_setup_vat is not empty
                // Only the row with id 1 is read. If no row comes back, paper saving, payment
                // lines, ventilazione and the wizard credentials are all left at their previous
                // values.
                string query = string.Format("select * from rt_setup where id = 1");
                DataTable dt = BL.DB.ExecuteDataTable(query);
                // dt.Columns is read before dt is checked for null, so the null check on the next
                // line never protects this access.
                DataColumnCollection dc = dt.Columns;
                if (dt != null && dt.Rows.Count > 0)
                {
                    int rt_paper_saving = SafeConvert.ToInt32(dt.Rows[0]["rt_paper_saving"]);
                    int rt_enable_printing_payment = SafeConvert.ToInt32(dt.Rows[0]["rt_enable_printing_payment"]);
                    // setting paper saving mode
                    string frame = string.Format("40151800{0}00", rt_paper_saving);
                    MyConnection.SendFrame(frame, out MyResponse, MyTimeOut, Trl.T("Paper saving mode"));
                    // -> setting Enable or Disable printing payment lines
                    frame = string.Format("401457{0}00", rt_enable_printing_payment);
                    MyConnection.SendFrame(frame, out MyResponse, MyTimeOut, Trl.T("Setting Enable or Disable printing payment lines"));
                    // -> getting Vat Ventilazione
                    MyConnection.SendFrame("420598", out MyResponse, MyTimeOut, Trl.T("Get Vat Ventilazione"));
                    // Character 6 of the reply is the ventilazione flag, where 1 means ON and any
                    // other value means OFF.
                    if (MyResponse != null && MyResponse.Length > 6)
                    {
                        FlagVentilazione = SafeConvert.ToInt32(MyResponse.Substring(6, 1));
                        Trace.Trc("Ventilazione {0}", FlagVentilazione == 1 ? "ON" : "OFF");
                    }
                    else
                    {
                        System.Diagnostics.Trace.TraceError(@"Error on getting vat ventilazione");
                    }
                    // getting the wizzard passwd and timeout in data base 
                    if (dc.Contains("rt_wizard_passwd"))
                    {
                        // An empty password in the database falls back to "12345". That value is
                        // also the default password tried later during wizard login.
                        rtWizardPasswd = SafeConvert.ToString(dt.Rows[0]["rt_wizard_passwd"]);
                        if (String.IsNullOrEmpty(SafeConvert.ToString(dt.Rows[0]["rt_wizard_passwd"])))
                        {
                            rtWizardPasswd = "12345";
                        }
                        if (dc.Contains("rt_wizard_timeout"))
                        {
                            if (String.IsNullOrEmpty(SafeConvert.ToString(dt.Rows[0]["rt_wizard_timeout"])))
                            {
                                // An empty timeout becomes "0", which is still sent padded to 40
                                // characters by the login methods.
                                rtWizardTimeout = "0";
                            }
                            else
                            {
                                rtWizardTimeout = SafeConvert.ToString(dt.Rows[0]["rt_wizard_timeout"]);
                            }
                        }
                    }
                }
                #endregion

                #region #4447
                MyInstance.Utils.Trc("CpuSwRelease: {0}", CpuSwRelease);
                bool OK;
                decimal result;
                // This parse uses the current culture. If it fails, the value is cut to one
                // character after the first dot. For example, "4.0165" becomes "4.0". If there is
                // no dot, IndexOf returns -1 and Substring(0, 1) keeps only the first character.
                OK = decimal.TryParse(CpuSwRelease, out result);
                if (!OK)
                {
                   int index = 0;
                   index = CpuSwRelease.IndexOf(".");
                   CpuSwRelease = CpuSwRelease.Substring(0, (index + 2));
                    MyInstance.Utils.Trc("CpuSwRelease: {0}", CpuSwRelease);
                }
                #endregion
               
                //Inserire nuove versioni Firmware Z5    
                NumberOfVATGroups = ((Type == PrinterType.FP81 || Type == PrinterType.FP90II || Type == PrinterType.FPH6000) && (decimal.Parse(CpuSwRelease, CultureInfo.InvariantCulture) > 4.009m)) ||
                                    ((Type == PrinterType.FP81II || Type == PrinterType.FP90III) && (decimal.Parse(CpuSwRelease, CultureInfo.InvariantCulture) >= 4.016m))
                                    ? 10 : 5;

                // NumberOfVATGroups must be set before this call, because the departmentizer is
                // created only once with that count.
                CheckVatDepartmentizer();
                // The RT type and firmware are known now: map the rt_vats ids to their departments.
                VatConverter.LoadQUAVORIXVats(BL);
            }
        }

        /// <summary>
        /// The wizard status reply carries 1 at index 6 when logged out. Login is tried in order
        /// with the stored password, then the default "12345", then a blank password. After a
        /// fallback login succeeds, the stored password is written back to the printer so the next
        /// start succeeds on the first attempt.
        /// </summary>
        public void LoginAndSettingMemRT()
        {
            string MyResponse = string.Empty;
            string frame = string.Empty;
            int isLogged = 0;

            frame = string.Format(@"423820");
            // All wizard frames allow 15 seconds more than the normal timeout.
            MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T("RT WIzard Login Status"));
            if (MyResponse != null && MyResponse.Length > 6 && MyResponse.Substring(0, 4) == @"4238")
            {
                Trace.Trc(@"RT Wizard Login Status {0}", MyResponse.Substring(6, 1) == @"1" ? @"LOGOUT" : @"LOGIN");
                isLogged = SafeConvert.ToInt32(MyResponse.Substring(6, 1));
                if (isLogged == 1)
                {
                    // 1. Try Login with rt_setup_wizard passwd
                    frame = string.Format(@"403802{0}", rtWizardPasswd.PadRight(40, ' '));
                    MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T("RT WIzard Login con rt_setup.rt_wizard_passwd"));

                    // Manca il controllo del timeout di risposta
                    if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                    {
                        Trace.Trc(@"RT Wizard Login OK con passwd rt_setup.rt_wizard_passwd");
                        // FEPOS-4447 //
                        frame = string.Format(@"403804{0}", rtWizardTimeout.PadRight(40, ' '));
                        MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T("RT WIzard setting Timeout con rt_setup.rt_wizard_timeout"));
                        if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                        {
                            Trace.Trc(@"RT Wizard setting Timeout OK con rt_setup.rt_wizard_timeout");
                        }
                        else
                        {
                            Trace.Trc(@"RT Wizard setting Timeout KO con rt_setup.rt_wizard_timeout");
                        }                      
                    }
                    else
                    {
                        // 2. Try Login with default passwd
                        Trace.Trc(@"RT Wizard Login KO con rt_setup.rt_wizard_passwd");
                                
                        // This is reached only when the stored password was rejected. A reply
                        // counts as success only if it begins with "4038".
                        frame = string.Format(@"403802{0}", @"12345".PadRight(40, ' '));
                        MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T("RT WIzard Login con passwd default"));

                        if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                        {
                            Trace.Trc(@"RT Wizard Login OK con passwd default");
                            // FEPOS-4447 //
                            frame = string.Format(@"403804{0}", rtWizardTimeout.PadRight(40, ' '));
                            MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T(@"RT WIzard Timeout con rt_setup.rt_wizard_timeout"));
                            if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                            {
                                Trace.Trc(@"RT Wizard setting Timeout OK con Timeout rt_setup.rt_wizard_timeout");
                            }
                            else
                            {
                                Trace.Trc(@"RT Wizard setting Timeout KO con Timeout rt_setup.rt_wizard_timeout");
                            }  
                            
                            frame = string.Format(@"403801{0}", rtWizardPasswd.PadRight(40, ' '));
                            MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T(@"RT WIzard setting passwd con rt_setup.rt_wizard_passwd"));
                            if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                            {
                                Trace.Trc(@"RT Wizard setting passwd OK con rt_setup.rt_wizard_passwd");
                            }
                            else
                            {
                                Trace.Trc(@"RT Wizard setting passwd KO con rt_setup.rt_wizard_passwd");
                            }  
                        }
                        else
                        {
                            // 3. Try Login waiting for empty passwd
                            Trace.Trc(@"RT Wizard Login KO con passwd default");
                            // A single space padded to 40 characters is sent, so the field is all
                            // blanks.
                            frame = string.Format(@"403802{0}", @" ".PadRight(40, ' '));
                            MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T("RT WIzard Login con empty"));
                            if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                            {
                                Trace.Trc(@"RT Wizard Login OK con passwd empty");
                                // FEPOS-4447 //
                                frame = string.Format(@"403804{0}", rtWizardTimeout.PadRight(40, ' '));
                                MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T(@"RT WIzard Timeout con rt_setup.rt_wizard_timeout"));
                                if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                                {
                                    Trace.Trc(@"RT Wizard setting Timeout OK con Timeout rt_setup.rt_wizard_timeout");
                                }
                                else
                                {
                                    Trace.Trc(@"RT Wizard setting Timeout KO con Timeout rt_setup.rt_wizard_timeout");
                                }

                                frame = string.Format(@"403801{0}", rtWizardPasswd.PadRight(40, ' '));
                                MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T(@"RT WIzard setting passwd con rt_setup.rt_wizard_passwd"));
                                if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                                {
                                    Trace.Trc(@"RT Wizard setting passwd OK con empty");
                                }
                                else
                                {
                                    Trace.Trc(@"RT Wizard setting passwd KO con empty");
                                }
                            }
                            // 4. May be the user removed the timeout of wizard...
                            else
                            {
                                // All three passwords failed, so the user is told to handle the
                                // login through the wizard by hand.
                                Owner.MsgWarning(Trl.T("Gestire login di accesso a memoria RT da Wizard"), 20);
                            }
                        }
                    }
                }
                else
                {
                    // if user is already logged 
                    // FEPOS-4447 //
                    frame = string.Format(@"403804{0}", rtWizardTimeout.PadRight(40, ' '));
                    MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T(@"RT WIzard Timeout con rt_setup.rt_wizard_timeout"));
                    if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                    {
                        Trace.Trc(@"RT Wizard setting Timeout OK con rt_setup.rt_wizard_timeout");
                    }
                    else
                    {
                        Trace.Trc(@"RT Wizard setting Timeout KO con rt_setup.rt_wizard_timeout");
                    }
                    frame = string.Format(@"403801{0}", rtWizardPasswd.PadRight(40, ' '));
                    MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T(@"RT WIzard setting passwd con rt_setup.rt_wizard_passwd"));
                    if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                    {
                        Trace.Trc(@"RT Wizard setting passwd OK con rt_setup.rt_wizard_passwd");
                    }
                    else
                    {
                        Trace.Trc(@"RT Wizard setting passwd KO con rt_setup.rt_wizard_passwd");
                    }
                }
            }
            else
            {
                System.Diagnostics.Trace.TraceError(@"Error on getting RT WIzard Login Status");
                Owner.MsgWarning(Trl.T("Gestire login di accesso a memoria RT da Wizard"), 20);
            }
        }

        /// <summary>
        /// Like LoginAndSettingMemRT, success is a reply of at least 6 characters starting "4038".
        /// It has no fallback passwords and never rewrites the password.
        /// </summary>
        public void LoginMemRT()
        {
            string MyResponse = string.Empty;
            string frame = string.Empty;
            int isLogged = 0;

            frame = string.Format(@"423820");
            MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T("RT WIzard Login Status"));
            if (MyResponse != null && MyResponse.Length > 6)
            {
                Trace.Trc(@"RT Wizard Login Status {0}", MyResponse.Substring(6, 1) == @"1" ? @"LOGOUT" : @"LOGIN");
                isLogged = SafeConvert.ToInt32(MyResponse.Substring(6, 1));
                if (isLogged == 1)
                {
                    // Try Login with rt_setup_wizard passwd
                    frame = string.Format(@"403802{0}", rtWizardPasswd.PadRight(40, ' '));
                    MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T("RT WIzard Login con rt_setup.rt_wizard_passwd"));

                    // Manca il controllo del timeout di risposta
                    if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                    {
                        Trace.Trc(@"RT Wizard Login OK con passwd rt_setup.rt_wizard_passwd");
                        // FEPOS-4447 //
                        frame = string.Format(@"403804{0}", rtWizardTimeout.PadRight(40, ' '));
                        MyConnection.SendFrame(frame, out MyResponse, MyTimeOut + 15000, Trl.T("RT WIzard setting Timeout con rt_setup.rt_wizard_timeout"));
                        if (MyResponse != null && MyResponse.Length >= 6 && MyResponse.Substring(0, 4) == @"4038")
                        {
                            Trace.Trc(@"RT Wizard setting Timeout OK con rt_setup.rt_wizard_timeout");
                        }
                        else
                        {
                            Trace.Trc(@"RT Wizard setting Timeout KO con rt_setup.rt_wizard_timeout");
                        }
                    }
                    else
                    {
                        Trace.Trc(@"RT Wizard Login KO con rt_setup.rt_wizard_passwd");
                    }
                    
                }
            }
            else
            {
                System.Diagnostics.Trace.TraceError(@"Error on getting RT WIzard Login Status");
                Owner.MsgWarning(Trl.T("Gestire login di accesso a memoria RT da Wizard"), 20);
            }
        }

        public bool CheckVatDepartmentizer()
        {
            // The departmentizer is created lazily, only once.
            if (DeviceVatDepartmentizer == null)
            {
                DeviceVatDepartmentizer = new VATDepartmentizer(this, NumberOfVATGroups);
            }
            if (DeviceVatDepartmentizer == null)
            {
                System.Diagnostics.Trace.TraceError("Vat Departmentizer has not been properly instantiated!");
                return false;
            }
            return true;
        }

        public bool CheckVatDep()
        {
            // Fails when the RT department map is missing or empty.
            if (VatConverter.vatsRTIDDep == null || VatConverter.vatsRTIDDep.Count == 0)
            {
                System.Diagnostics.Trace.TraceError("Vat Dep has not been properly instantiated!");
                return false;
            }
            return true;
        }



        /// <summary>
        /// This function is executed by C4POS at startup.
        /// it is over-loaded to provide the MF with the logo Bitmap needed to print the fiscal invoices
        /// NVSetLogo and nvSetBitMap eso-commands are sent to MF
        /// </summary>
        /// <param name="bitmaps">bitmap to be printed as header and footer</param>
        /// <returns>true if all ESC commands were properly sent to MF</returns>
        public override bool StoreBitmapsFiscal(Bitmap[] bitmaps)
        {
            // The two text streams frame the logo data. The printer prints them before and after
            // the upload.
            Stopwatch sw = null;
            try
            {
                // convert bitmap to be downloaded into an array 
                sw = new Stopwatch();
                sw.Start();
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] startTextBytes = encoding.GetBytes("AGGIORNAMENTO IMMAGINI...\n\r");
                MemoryStream startText = new MemoryStream(startTextBytes.Length);
                startText.Write(startTextBytes, 0, startTextBytes.Length);
                byte[] endTextBytes = encoding.GetBytes("...AGGIORNAMENTO IMMAGINI TERMINATO\n\r");
                MemoryStream endText = new MemoryStream(endTextBytes.Length);
                endText.Write(endTextBytes, 0, endTextBytes.Length);
                MemoryStream buffer;

                // The FP81 uses the older column-ordered NV format. Every other model uses raster
                // upload starting at NV index offset 1.
                if (Type == PrinterType.FP81)
                {
                    buffer = ConvertBitmapToNV(bitmaps);
                }
                else
                {
                    buffer = ConvertBitmapToNVRaster(bitmaps, 1);
                }
                Utils.Trc("{0} Printer bitmap data generated in {1} ms", Name, sw.ElapsedMilliseconds);
                sw.Restart();

                // Attenzione in base al modello di stampante il tempo di trasmissione del bitmap puo' cambiare molto
                if (!SendESCCommands(startText, buffer, endText))
                {
                    return false;
                }
                Utils.Trc("{0} Printer logo transmitted in {1} ms", Name, sw.ElapsedMilliseconds);
            }
            finally
            {
                if (sw != null)
                    sw.Stop();
            }
            string answer;
            // header logo setting
            MyConnection.SendFrame("401509" + string.Format("{0:000}", 1), out answer, MyTimeOut, Trl.T("Set header logo to the first bitmap sent"));
            // footer logo setting
            MyConnection.SendFrame("401510" + string.Format("{0:000}", 2), out answer, MyTimeOut, Trl.T("Set footer logo to the second bitmap sent"));
            // bitmap centring setting
            MyConnection.SendFrame("401522" + string.Format("{0:000}", 1), out answer, MyTimeOut, Trl.T("Centred logo"));
            return true;
        }

        private byte[][] ByteArrayToChunks(byte[] byteData, long BufferSize)
        {
            // Bytes are grouped by index / BufferSize. For example, 10 bytes with a BufferSize of
            // 4 give chunks of 4, 4 and 2.
            return
                (from item in byteData.Select((value, index) => new { ChunkNum = Math.Floor(index / (double)BufferSize), value })
                 group item by item.ChunkNum into chunk
                 select chunk.Select(g => g.value).ToArray())
                .ToArray();
        }

        public bool PrintEscpCommand(byte[] byteArray)
        {
            if (MySerialBaseConnection != null)
            {
                lock (this)
                    try
                    {
                        bool opened = OpenNonFiscalBill();
                        if (opened == false)
                        {
                            Trace.Trc("Stampante OFFLINE, salto la stampa della parte non fiscale!!!");
                            return false;
                        }

                        // Command 1099 announces how many raw bytes follow, as a six-digit
                        // zero-padded length. For example, 1234 bytes gives "1099010012340000 0"
                        // without the space, where "001234" is the length field.
                        string frame = "1099" + "01" + string.Format("{0:000000}", byteArray.Length) + "00000";
                        string MyResponse;
                        MyConnection.SendFrame(frame, out MyResponse, MyTimeOut, "");
                        // Only a reply of length 6 starting "1099" lets the data be sent.
                        if (MyResponse == null || MyResponse.Length != 6 || MyResponse.Substring(0, 4) != @"1099")
                        {
                            Trace.Trc(@"Error on enable the printer to receive ESC/POS commands!!!");
                            return false;
                        }

                        // Send data to serial port
                        MySerialBaseConnection.SendBuffer(byteArray);

                        CloseNonFiscalBill();

                        return true;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogException(ex);
                    }
            }
            else
            {
                lock (this)
                    try
                    {
                        XmlDocument root = EPOSPrintXMLHelper.OpenNonFiscalReceipt(PrinterOperatorCode, "");
                        EPOSPrintXMLHelper.BeginNonFiscalReceipt(root, PrinterOperatorCode, "");
                        EPOSPrintXMLHelper.PrintGraphicCoupon(root, PrinterOperatorCode, EPOSPrintXMLHelper.GraphicFormat.R,
                            Convert.ToBase64String(byteArray), String.Format("{0}: Sending ESC mode commands encoded as base64 string", Name));
                        EPOSPrintXMLHelper.CloseNonFiscalReceipt(root, PrinterOperatorCode, "");
                        XmlDocument reply;
                        // The network path wraps the bytes as a base64 graphic coupon in a
                        // non-fiscal receipt, with a 180-second timeout. The SOAP reply is not
                        // inspected.
                        MyNetBaseConnection.SOAPSendCommand(root.InnerXml, out reply, 180000);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogException(ex);
                    }
            }
            return false;
        }

        private bool SendESCCommands(MemoryStream startText, MemoryStream buffer, MemoryStream endText)
        {
            if (MySerialBaseConnection != null)
            {
                lock (this)
                    try
                    {
                        // Open non fiscal bill
                        bool opened = OpenNonFiscalBill();
                        if (opened == false)
                        {
                            Trace.Trc("Stampante OFFLINE, salto la stampa della parte non fiscale!!!");
                            return false;
                        }

                        string comment = string.Format(@"{0}" + " {1} " + @"{2}", Trl.T("Printer operator"), PrinterOperatorCode, Trl.T("sending ESC commands"));
                        // The announced length is the bytes written to the three streams, the
                        // data that follows.
                        string frame = "1099" + "01" + string.Format("{0:000000}", startText.Length + buffer.Length + endText.Length) + "00000";
                        string MyResponse;
                        MyConnection.SendFrame(frame, out MyResponse, MyTimeOut, comment);
                        // Send data to serial port
                        MySerialBaseConnection.SendBuffer(startText);
                        MySerialBaseConnection.SendBuffer(buffer);
                        MySerialBaseConnection.SendBuffer(endText);

                        CloseNonFiscalBill();

                        return true;
                    }
                    catch (Exception ex)
                    {
                        Utils.LogException(ex);
                        return false;
                    }
            }
            // On the network path nothing is sent here, and the result depends on flagDocFiscalOK.
            if (flagDocFiscalOK) return true;
            return false;
        }


        /// <summary>
        /// Converte il bitmap in formato NV adatto per la tutte le stampanti ad  eccezione del FP81
        /// che ha firmware precedente (FRM...LOGO.EPF)
        /// La differenza sostanziale è nelle prime tre istruzioni del buffer ESC/POS
        /// </summary>
        /// <param name="bitmaps"></param>
        /// <returns></returns>
        private MemoryStream ConvertBitmapToNV(Bitmap[] bitmaps)
        {
            // This must run first: it pads or clips the bitmaps in place. The byte total it
            // returns is computed from the sizes before padding.
            int totalBytes = CheckBitmapsSize(bitmaps);
            MemoryStream buffer = new MemoryStream(3 + 5 + bitmaps.Length * 4 + totalBytes);
            buffer.WriteByte(bEsc); // ESC 
            buffer.WriteByte(bSnail); // @ - Cancel mode
            buffer.WriteByte(bEsc);
            buffer.WriteByte(0x3d);
            buffer.WriteByte(0x01); // Printer On line
            buffer.WriteByte(0x1C); // FS 
            buffer.WriteByte(0x71); // 'q' - defines NVBitmap nv s1 s2 ... sn bitmap-data,
            buffer.WriteByte(Convert.ToByte(bitmaps.Length)); // n, 
            for (int j = 0; j < bitmaps.Length; j++)
            {
                Bitmap bitmap = bitmaps[j];
                // L=Lower, H=higher 
                // LH=Bytes in the horizontal direction
                // HH=Byte in the vertical direction
                int dx = bitmap.Width / 8;    //(dx = yL + (yH * 256))
                // Widths and heights are written in units of 8 pixels. For example, a 512 by 200
                // bitmap gives dx = 64 and dy = 25.
                buffer.WriteByte((byte)(dx & 0xff));
                buffer.WriteByte((byte)((dx >> 8) & 0xff));

                int dy = bitmap.Height / 8;   //(dy = xL + (xH *256))
                buffer.WriteByte((byte)(dy & 0xff));
                buffer.WriteByte((byte)((dy >> 8) & 0xff));
                for (int x = 0; x < bitmap.Width; x++) // x+y controllo di errore
                {
                    for (int y = 0; y < bitmap.Height; y += 8)
                    {
                        byte b = 0;
                        for (int k = 0; k < 8; k++)
                        {
                            Color pixel = bitmap.GetPixel(x, y + k);
                            b <<= 1;
                            // Luminance is weighted 0.3, 0.59, 0.11. A pixel darker than 127
                            // becomes a printed dot, and bits are packed from the most significant
                            // bit down.
                            if (pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11 < 127)
                                b |= 0x01; // determines if the bit is set then set it 
                        }
                        buffer.WriteByte(b);
                    }
                }
            }
            return buffer;
        }

        // entire logo buffer should have this firmware error (error random) corrected
        // In FP90 printable area is 512 pixels width and can not be reduced, besides its height is 2056
        // so if bitmap width is greater, then NVDef will fail with roll length error.
        private int CheckBitmapsSize(Bitmap[] bitmaps)
        {
            int totalBytes = 0;        //dimensiones totales de la imagen
            for (int j = 0; j < bitmaps.Length; j++)
            {
                Bitmap bitmap = bitmaps[j];
                totalBytes += bitmap.Width * bitmap.Height / 8;
                // Bitmaps that are not a multiple of 8 in either dimension, or wider than 512
                // pixels, are redrawn on a white canvas rounded up to the next multiple of 8 and
                // capped at 512. For example, 500 by 130 becomes 504 by 136. A dimension that is
                // already a multiple of 8 still grows by 8 when the other one triggers the redraw.
                if ((bitmap.Width % 8 != 0) || (bitmap.Height % 8 != 0) || (bitmap.Width > 512))
                {
                    int dx = Math.Min(512, bitmap.Width + 8 - (bitmap.Width % 8));
                    int dy = Math.Min(512, bitmap.Height + 8 - (bitmap.Height % 8));
                    Bitmap tmp = new Bitmap(dx, dy);
                    Graphics g = Graphics.FromImage(tmp);
                    g.FillRectangle(Brushes.White, 0, 0, tmp.Width, tmp.Height);
                    // The bitmap is centred on the canvas.
                    g.DrawImageUnscaled(bitmap, (tmp.Width - bitmap.Width) / 2, (tmp.Height - bitmap.Height) / 2);
                    g.Dispose();
                    bitmaps[j] = tmp;
                }
            }
            return totalBytes;
        }

        //  Convert bitmap in NV format to be stored into MF for Epson FP mini series,
        // must have following restrictions:
        // - Size up to 8 bitmaps in NV, but 1st default header or footer FP80III bitmaps can not be overwritten, so indexOffset =1 (FP90) or 2 (FPMini)
        // - total size no more than 128 KB 
        // - Max height = 1662, or may cause bitmap legend to be displayed skewed in ED, although printing seems to be fine.
        // - default invoice header or footer bitmaps can not be overwritten so first non default index will start at 2
        internal MemoryStream ConvertBitmapToNVRaster(Bitmap[] bitmaps, int indexOffset)
        {
            int totalBytes = CheckBitmapsSize(bitmaps);    
            MemoryStream buffer = new MemoryStream(totalBytes + 18 * bitmaps.Length);
            // 1D 38 4C pL pH Cy Cx bX bY xL xH yL yH [d1...dk]
            // - Function 48 allows to download a logo bit map of up to full MF size, but only the first logo stored in memory can be printed (use function 50 
            //   prior to page 10 of programing manual and are programed as soon as cutter is called.
            switch (Type)        // Works better indexOffset = 1 but there are so many docs error in site or manual that it sems err on safety
            {
                case PrinterType.FP81II:
                case PrinterType.FP90III:
                    // On the FP81II and FP90III the NV index starts one lower, so an offset of 1
                    // becomes 0.
                    --indexOffset;
                    break;
            }
            for (int j = indexOffset; j - indexOffset < bitmaps.Length; j++) // NV index: j starts from indexOffset (1) until indexOffset + bitmaps.Length
            {
                Bitmap bitmap = bitmaps[j - indexOffset];            // Bitmaps array starts from zero
                buffer.WriteByte(bGS);          // GS character: 1D 
                buffer.WriteByte((byte)56);          // Function 56: 38
                buffer.WriteByte((byte)76);          // Function 48: 'L'
                int dx = bitmap.Width;
                int dy = bitmap.Height;
                // The parameter length counts the 11 header bytes after the four length bytes plus
                // the packed image. For example, 512 by 200 gives 11 + 12800 = 12811, sent as four
                // little-endian bytes.
                int len = 11 + bitmap.Width * bitmap.Height / 8;
                buffer.WriteByte((byte)(len & 0xff));
                len >>= 8;
                buffer.WriteByte((byte)(len & 0xff));
                len >>= 8;
                buffer.WriteByte((byte)(len & 0xff));
                len >>= 8;
                buffer.WriteByte((byte)(len & 0xff));
                buffer.WriteByte((byte)48);          // 48 = '0' : model (not used parameter)
                buffer.WriteByte((byte)67);          // 67 = 'C' : function code
                buffer.WriteByte((byte)48);          // 48 = '0' : Color Palette (not used parameter)
                buffer.WriteByte(kc1);    // kc1 = 0x1F = 31 for firmware less than 4.00.08 (not used parameter) 
                // The key code is the base kc1 plus the NV index, so each bitmap goes to its own
                // slot.
                buffer.WriteByte(Convert.ToByte(kc1 + j));// kc2 = Logo index (min = 0x1F?, max=0x26=38 (FP81) | 0x2E=46 (FP90III))
                buffer.WriteByte((byte)1);           // p = 49 = 1 means multiple tone monotone
                // bit image data: xL xH yL yH d1....dk//
                // Attenzione dx deve essere un valore che sia multiplo di 8 (il numero di bit in un byte), 
                // l'errore si manifesta in stampa come una "cascata" di linee verticali nel bitmap
                buffer.WriteByte((byte)(dx & 0xff));  // xL - low width bit image pixel
                buffer.WriteByte((byte)((dx >> 8) & 0xff));// xH - higher width bit image pixel
                buffer.WriteByte((byte)(dy & 0xff));      // yL - low height bit image pixel
                buffer.WriteByte((byte)((dy >> 8) & 0xff));// xH - higher height bit image pixel
                                                           // In monotone mode 49 = 31 can be set, and only 0 or 1 
                                                           // followed by the bit image data each of whose dots defined as 0 Hu or 1 H
                buffer.WriteByte((byte)49);          // 49='1', style: plain, double height, double width, or double size
                // Raster order goes row by row, with 8 horizontal pixels packed per byte. This
                // relies on the widths having been padded to a multiple of 8.
                for (int y = 0; y < bitmap.Height; y++)        // Bitmaps are 1 bit encoded one byte per pixel. y-axis must be the external loop.
                {
                    for (int x = 0; x < bitmap.Width; x += 8)  // RGB values must be scaled into one bit / pixel 
                    {
                        byte b = 0x00;                               // start empty byte
                        for (int k = 0; k < 8; k++)               // scale 3 sbites RGB bitmap into one bit 
                        {
                            Color pixel = bitmap.GetPixel(x + k, y);    // Bitmaps still seems garbled on viewer when width is not multiple of 8
                            b <<= 1;                                    // not much relevant, since printing seems fine.
                            if (pixel.R * 0.3 + pixel.G * 0.59 + pixel.B * 0.11 < 127) // Min Lightness algorithm?
                                b |= 0x01;                              // determines if the bit is set then set it 
                        }                            
                        buffer.WriteByte(b);                           // Write bit by bit 
                    }
                }
            }
            return buffer;
        }

        /// <summary>
        /// Forces the string to exactly length characters by truncating or right-padding with
        /// spaces. A null strValue throws.
        /// </summary>
        internal string FormatString(string strValue, int length)
        {
            if ((strValue.Length > length))
            {
                strValue = strValue.Substring(0, length);
            }
            else
            {
                strValue = strValue.PadRight(length, ' ');
            }
            return strValue;
        }
        #endregion

    }
}
