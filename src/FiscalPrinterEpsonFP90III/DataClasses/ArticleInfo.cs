/*
 * Holds one receipt line: its description, quantity, prices, discount, optional taxable amount,
 * VAT rate and comment. The quantity, price, taxable and VAT values are fixed by the constructor.
 * Discount can change afterwards only through SetDiscount. The descriptions, sub-VAT fields and
 * discount flag stay freely settable.
 */
using QUAVORIX.Debug;
using FiscalPrinterEpsonFP90III.IO;
using QUAVORIX.FrontEnd.IO.PortsRT;
using QUAVORIX.Translation;

namespace FiscalPrinterEpsonFP90III.DataClasses
{
	public sealed class ArticleInfo
	{
		public string Description { get; set; }
		public string QuantityDescription { get; set; }
		public decimal Quantity { get; private set; }
		public decimal UnitPrice { get; private set; }
		public decimal TotalPrice { get; private set; }
		public decimal DiscountedPrice { get; private set; }
		public decimal Discount { get; private set; }
		public string DiscountDescription { get; set; }
		/// <summary>
		/// Nullable, so null is kept apart from a taxable amount of zero.
		/// </summary>
		public decimal? TaxableAmount { get; private set; }
		public decimal VatPercent { get; private set; }
		public decimal SubVatPercent { get; set; }
		public int SubVatDepartment { get; set; }
		public bool IsDiscount { get; set; } = false;

		public string Comment { get; private set; }

		public ArticleInfo(string description, string quantityDescription, decimal quantity, decimal unitPrice, decimal totalPrice, decimal discountedPrice, decimal discount, decimal? taxableAmount, decimal vatPercent, string comment)
	    {
		    Description = description;
		    QuantityDescription = quantityDescription;
		    Quantity = quantity;
		    UnitPrice = unitPrice;
		    TotalPrice = totalPrice;
		    DiscountedPrice = discountedPrice;
		    Discount = discount;
		    TaxableAmount = taxableAmount;
		    VatPercent = vatPercent;
		    Comment = comment;
	    }

		/// <summary>
		/// Always replaces the amount. The translated generic text is used only when no description
		/// is set yet, and any non-empty argument overrides it. Example: SetDiscount(2) sets the
		/// generic text; a later SetDiscount(3, null, "Promo") sets "Promo". A null isDiscount
		/// leaves IsDiscount as it was.
		/// </summary>
		public void SetDiscount(decimal discount, bool? isDiscount = null, string discountDescription = null)
		{
			Discount = discount;
			if (string.IsNullOrEmpty(DiscountDescription))
				DiscountDescription = Trl.T("Generic Discount");

			if (!string.IsNullOrEmpty(discountDescription))
				DiscountDescription = discountDescription;

			if (isDiscount != null)
				IsDiscount = isDiscount.Value;
		}
	}
}
