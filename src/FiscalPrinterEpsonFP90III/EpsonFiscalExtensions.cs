/*
 * Sorts each discount or surcharge kind along two axes: whether it acts on the whole transaction
 * subtotal or on a single item (last sale or department), and whether it lowers or raises the
 * amount. The item and supplement checks are plain negations of the transaction and discount
 * checks, so a kind missing from the switches lands on the item and supplement side.
 */
namespace FiscalPrinterEpsonFP90III
{
	public static class EpsonFiscalExtensions
	{
		/// <summary>
		/// True only for the four subtotal kinds, whether printed or not; last-sale and department
		/// kinds act on one item.
		/// </summary>
		public static bool IsTransactionApplied(this FiscalDevice.DiscountSupplementType discountType)
		{
			bool result = false;

			switch (discountType)
			{
				case FiscalDevice.DiscountSupplementType.DiscountLastSale:
				case FiscalDevice.DiscountSupplementType.DiscountDepartment:
				case FiscalDevice.DiscountSupplementType.SurchargeLastSale:
				case FiscalDevice.DiscountSupplementType.SurchargeDepartment:
					result = false;
					break;

				case FiscalDevice.DiscountSupplementType.DiscountSubTotalPrinted:
				case FiscalDevice.DiscountSupplementType.DiscountSubTotalNotPrinted:
				case FiscalDevice.DiscountSupplementType.SurchargeSubTotalPrinted:
				case FiscalDevice.DiscountSupplementType.SurchargeSubTotalNotPrinted:
					result = true;
					break;
				
				default:
					// An unlisted value trips the debug assert and still yields false.
					QUAVORIX.Debug.Trace.Assert(false, "Unexpected discount type");
					break;

			}
			
			return result;
		}


		public static bool IsItemApplied(this FiscalDevice.DiscountSupplementType discountType)
		{
			return !IsTransactionApplied(discountType);
		}


		public static bool IsDiscount(this FiscalDevice.DiscountSupplementType discountType)
		{
			bool result = false;

			switch (discountType)
			{
				case FiscalDevice.DiscountSupplementType.DiscountLastSale:
				case FiscalDevice.DiscountSupplementType.DiscountDepartment:
				case FiscalDevice.DiscountSupplementType.DiscountSubTotalPrinted:
				case FiscalDevice.DiscountSupplementType.DiscountSubTotalNotPrinted:
					result = true;
					break;

				case FiscalDevice.DiscountSupplementType.SurchargeLastSale:
				case FiscalDevice.DiscountSupplementType.SurchargeDepartment:
				case FiscalDevice.DiscountSupplementType.SurchargeSubTotalPrinted:
				case FiscalDevice.DiscountSupplementType.SurchargeSubTotalNotPrinted:
					result = false;
					break;

				default:
					QUAVORIX.Debug.Trace.Assert(false, "Unexpected discount type");
					break;

			}

			return result;
		}


		public static bool IsSupplement(this FiscalDevice.DiscountSupplementType discountType)
		{
			// Surcharge kinds give true, and so does any value the discount switch leaves at
			// false.
			return !IsDiscount(discountType);
		}
	}
}
