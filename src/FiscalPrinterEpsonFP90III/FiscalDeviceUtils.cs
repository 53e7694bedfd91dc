using System;
using Debug=QUAVORIX.Debug;
using QUAVORIX.FrontEnd.Devices.FiscalPrinters;

namespace FiscalPrinterEpsonFP90III
{
    //classe di utilità con metodi standard
    public class FiscalDeviceUtils
    {
        public readonly string TracePrefix;
        private FiscalDevice myDevice;
        /// <summary>
        /// Amounts travel as whole cents, so 12.34 becomes 1234.
        /// </summary>
        private const int priceFactor = 100;

        public FiscalDeviceUtils(FiscalDevice myDevice)
        {
            this.myDevice = myDevice;
            // With no device, TracePrefix stays null and messages are logged without a prefix.
            // AssertVatGroup still needs a device.
            if (myDevice != null)
                TracePrefix = myDevice.GetType().Name + ": ";
        }

        /// <summary>
        /// formatta nel modo richiesto dal protocollo 9 caratteri per valori monetari
        /// </summary>
        public string FormatPrice(decimal price)
        {
            // 9999999.99 is 999999999 cents, the largest value that fits in 9 digits; 12.34 gives
            // "000001234".
            AssertValidPrice(price, "This");

            return FormatCents(price, 9);
        }

        /// <summary>
        /// converte la stringa di 9 caratteri in decimale
        /// </summary>
        public decimal ParsePrice(string strPrice)
        {
            // Accepts only exactly 9 characters, the width FormatPrice writes.
            Assert(!String.IsNullOrEmpty(strPrice) && strPrice.Length == 9,
                "Invalid price string: " + strPrice);
            return ParseCents(strPrice);
        }

        /// <summary>
        /// Formatta il valore per esempio 12.34 in "0000001234" (per numDigits=10)
        /// </summary>
        public string FormatCents(decimal price, int numDigits = 9)
        {
            // Math.Round with no mode rounds halves to even, so 12.345 gives 1234 cents and 12.355
            // gives 1236. numDigits is a minimum width, and longer values are not cut.
            return Convert.ToInt32(Math.Round(price * priceFactor, 0)).ToString("D" + numDigits.ToString());
        }
        /// <summary>
        /// Formatta il valore per esempio 12 in "0000000012" (per numDigits=10)
        /// </summary>
        public string FormatInteger(int amount, int numDigits)
        {
            // Allows 0 up to 10^numDigits minus 1, e.g. 0 to 999 for 3 digits.
            Assert(amount >= 0 && amount < Math.Pow(10.0, numDigits),
                "Number " + amount.ToString() + " cannot be represented with " + numDigits.ToString() + " digits");
            return amount.ToString("D" + numDigits.ToString());
        }

        /// <summary>
        /// Parse del valore EXC: "000001234" in 12.34
        /// </summary>
        public decimal ParseCents(string strPrice)
        {
            // "000001234" parses as 1234 and divides to 12.34.
            return decimal.Parse(strPrice) / priceFactor;
        }

        /// <summary>
        /// Parse del valore intero
        /// </summary>
        public int ParseInteger(string strNumber)
        {
            return int.Parse(strNumber);
        }


        /// <summary>
        /// estrae un valore in centesimi di una stringa: ParseCents("1234567890", 3, 4) = 34.56
        /// </summary>
        public decimal ParseCents(string strData, int startIndex, int numDigits)
        {
            Assert(!String.IsNullOrEmpty(strData) && strData.Length >= startIndex + numDigits
                && startIndex >= 0 && numDigits >= 1,
                "Cannot parse number of " + numDigits.ToString() + " digits from position "
                + startIndex.ToString() + " of string '" + strData + "'");

            return ParseCents(strData.Substring(startIndex, numDigits));
        }

        /// <summary>
        /// estrae un valore intero di una stringa: ParseInteger("1234567890", 3, 4) = 3456
        /// </summary>
        public int ParseInteger(string strData, int startIndex, int numDigits)
        {
            Assert(!String.IsNullOrEmpty(strData) && strData.Length >= startIndex + numDigits
                && startIndex >= 0 && numDigits >= 1,
                "Cannot parse number of " + numDigits.ToString() + " digits from position "
                + startIndex.ToString() + " of string '" + strData + "'");

            return ParseInteger(strData.Substring(startIndex, numDigits));
        }

        /// <summary>
        /// dichiara un errore se il valore non è valido per questa stampante
        /// </summary>
        public void AssertValidPrice(decimal price, string parameterName)
        {
            Assert(price <= 9999999.99M,
                parameterName + " is not a valid price: " + price.ToString());
        }

        /// <summary>
        /// dichiara se l'assegnamento di un gruppo iva non è valido per il modello di stampante
        /// </summary>
        public void AssertVatGroup(int VATGroup)
        {
            //EpsonFP printer reserve also Payment group too.
            Assert(VATGroup >= 0 && VATGroup < myDevice.NumberOfVATGroups,
                "Invalid vat group for this printer: " + VATGroup.ToString());
        }

        // metodi analoghi a QUAVORIX.Debug.Trace, con aggiunta del prefisso

        public void Assert(bool condition, string message)
        {
            Debug.Trace.Assert(condition, TracePrefix + message);
        }

        public void Log(string message, params object[] others)
        {
            Debug.Trace.Log(TracePrefix + message, others);
        }

        public void Trc(string message, params object[] others)
        {
            Debug.Trace.Trc(TracePrefix + message, others);
        }

        public void Log(string message, Exception exc)
        {
            // Only the exception message is logged, without a stack trace. Use LogException for
            // full detail.
            Debug.Trace.Log("{0}{1}{2}", TracePrefix, message, "\r\n[" + exc.Message + "]");
        }

        public void LogException(Exception exc, string extraMessage = null)
        {
            Debug.Trace.LogException(exc, TracePrefix + extraMessage, true);
        }
    }
}
