/*
 * Turns enum values into display text and defines a transaction item that carries an e-receipt
 * code. GetEnumDescription returns the first DescriptionAttribute text on the enum member, or the
 * member name when there is none. TransEReceipt shows its code as a translated label when the code
 * is set.
 */
namespace FiscalPrinterEpsonFP90III
{
    using QUAVORIX.DbHelper;

    public static class EReceiptClass
    {
        public static string GetEnumDescription(this System.Enum enumValue) {
            // A value that matches no single named member, such as an undefined number, finds no
            // field, so its plain ToString text is returned.
            var field = enumValue.GetType().GetField(enumValue.ToString());
            if (field == null)
            {
                return enumValue.ToString();
            }

            var customAttributes = (System.ComponentModel.DescriptionAttribute[])field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            // Inherited attributes are ignored, and if several Description attributes exist only
            // the first one is used.
            return customAttributes.Length == 0 ? enumValue.ToString() : customAttributes[0].Description;
        }

        public class TransEReceipt : QUAVORIX.FrontEnd.BusinessLogic.TransItem
        {
            public string codeEReceipt;
            public TransEReceipt()
            {
            }

            public TransEReceipt(string CodEReceipt)
            {
                this.codeEReceipt = CodEReceipt;
            }

            public override string Description
            {
                get
                {
                    // Both a null code and an empty code fall back to the base description.
                    if (!string.IsNullOrEmpty(this.codeEReceipt))
                    {
                        return QUAVORIX.Translation.Trl.T("EReceiptCode: {0}", this.codeEReceipt);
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
