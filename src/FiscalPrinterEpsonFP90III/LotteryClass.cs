/*
 * Holds the result and error codes a lottery-code submission can report, and maps them to readable
 * text. GetEnumDescription reads a member's DescriptionAttribute and falls back to the member
 * name. TransLotteryCode is a transaction item that stores a lottery code and shows it as a
 * translated label when the code is set, and the base description otherwise.
 */
namespace FiscalPrinterEpsonFP90III
{
    using QUAVORIX.DbHelper;

    public static class LotteryClass
    {
        public static string GetEnumDescription(this System.Enum enumValue) {
            // GetField looks up the member by the name ToString gives. For a number with no
            // member, such as (LotterySSResult)7, the name is "7", no field matches, and "7" is
            // returned.
            var field = enumValue.GetType().GetField(enumValue.ToString());
            if (field == null)
            {
                return enumValue.ToString();
            }

            var customAttributes = (System.ComponentModel.DescriptionAttribute[])field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            return customAttributes.Length == 0 ? enumValue.ToString() : customAttributes[0].Description;
        }

        /// <summary>
        /// NotAvailable has no Description, so GetEnumDescription returns "NotAvailable" for it.
        /// RejectedWithCode returns "Rejected with code".
        /// </summary>
        public enum LotterySSResult
        {
            NotAvailable = -1,
            [System.ComponentModel.Description("OK sent and got answer")]
            SentOK = 0,
            [System.ComponentModel.Description("To send")]
            ToSend = 1,
            /// <summary>
            /// ArrayOf100 has the value 2, which is its wire value.
            /// Reordering members is safe only while the explicit numbers are kept.
            /// </summary>
            [System.ComponentModel.Description("Array of 100 receipt")]
            ArrayOf100 = 2,
            [System.ComponentModel.Description("Rejected with code")]
            RejectedWithCode = 3,
            [System.ComponentModel.Description("Rejected w/o code")]
            RejectedWOCode = 4,
            [System.ComponentModel.Description("Not Found")]
            NotFound = 5
        }

        /// <summary>
        /// The codes are explicit and not contiguous (0, 300 to 309, 99999). Casting any other
        /// integer, for example 310, gives an unnamed value whose description is just "310".
        /// NotAvailable has no description and yields its member name.
        /// </summary>
        public enum LotterySSErrCode
        {
            NotAvailable = -1,
            [System.ComponentModel.Description("XML non conforme al tracciato")]
            XmlKO = 0,
            [System.ComponentModel.Description("Superata la soglia massima di elementi nel tracciato XML")]
            XmlMaxItem = 300,
            [System.ComponentModel.Description("Vincoli dimensionali del file XML superati")]
            XmlDimKO = 301,
            [System.ComponentModel.Description("Servizio momentaneamente non disponibile")]
            OutOfService = 302,
            [System.ComponentModel.Description("Dispositivo non ‘IN SERVIZIO’")]
            NotInService = 303,
            [System.ComponentModel.Description("Certificato non valido")]
            XmlCertificateKO = 304,
            [System.ComponentModel.Description("La tipologia del dispositivo non è valida")]
            DeviceErr = 305,
            [System.ComponentModel.Description("File trasmesso duplicato")]
            FileDuplicate = 306,
            [System.ComponentModel.Description("La data del documento commerciale è nel futuro")]
            DateErr = 307,
            [System.ComponentModel.Description("Dati di pagamento non congruenti")]
            PaymentNotCongr = 308,
            [System.ComponentModel.Description("Superato il numero massimo di chiamate nell’unità di tempo")]
            MaxCall = 309,
            [System.ComponentModel.Description("XML con firma non integra")]
            XmlSignErr = 99999
        }

        /// <summary>
        /// Works the same way as the e-receipt item, except that it holds the lottery code in
        /// codeLott.
        /// </summary>
        public class TransLotteryCode : QUAVORIX.FrontEnd.BusinessLogic.TransItem
        {
            public string codeLott;
            public TransLotteryCode()
            {
            }

            public TransLotteryCode(string CodLotteria)
            {
                this.codeLott = CodLotteria;
            }

            public override string Description
            {
                get
                {
                    // A null code and an empty code both fall back to the base description. A set
                    // code such as "ABC" is shown through the translated "LotteryCode: {0}"
                    // format.
                    if (!string.IsNullOrEmpty(this.codeLott))
                    {
                        return QUAVORIX.Translation.Trl.T("LotteryCode: {0}", this.codeLott);
                    }
                    else
                    {
                        return base.Description;
                    }
                }
            }
        }
    }
}
