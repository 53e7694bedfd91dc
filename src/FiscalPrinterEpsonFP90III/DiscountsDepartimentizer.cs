using System;
using System.Collections.Generic;
using QUAVORIX.Translation;

namespace FiscalPrinterEpsonFP90III
{
	/// <summary>
	/// Collects the discounts and supplements of a telematic receipt per RT department and sends
	/// them to the device just before the receipt is closed.
	/// </summary>
	public class DiscountsDepartimentizer
	{
		/// <summary>
		/// Sum of the amounts booked with the same department, description and type; positive is
		/// a supplement, negative a discount. Article bookings have no type.
		/// </summary>
		private class Booking
		{
			public int Department;
			public string Description;
			public FiscalDevice.DiscountSupplementType? Type;
			public decimal Amount;
		}

		private readonly FiscalDevice device;
		private readonly List<Booking> bookings = new List<Booking>();

		public DiscountsDepartimentizer(FiscalDevice device)
		{
			this.device = device;
		}

		/// <summary>
		/// Forgets the bookings of the previous receipt.
		/// </summary>
		public void OpenFiscalBill()
		{
			bookings.Clear();
		}

		/// <summary>
		/// Books an article discount (positive amount) or supplement (negative amount) on a department.
		/// </summary>
		public void AccountArticleSupplementOrDiscountAmount(decimal amount, int department, string description)
		{
			Account(-amount, department, description, null);
		}

		/// <summary>
		/// Books a transaction-level supplement (positive amount) or discount (negative amount) of the given type.
		/// </summary>
		public void AccountSupplementOrDiscount(decimal amount, int department, FiscalDevice.DiscountSupplementType type)
		{
			Account(amount, department, null, type);
		}

		/// <summary>
		/// Sends every non-zero sum: article ones as department discounts/supplements, transaction
		/// ones with their own type; then forgets them (an invoice does not open with OpenFiscalBill).
		/// </summary>
		public void BeforeCloseFiscalBill()
		{
			foreach (Booking booking in bookings)
			{
				if (booking.Amount != 0)
				{
					bool isSupplement = booking.Amount > 0;
					device.ManageDiscountSupplement(null,
						string.IsNullOrEmpty(booking.Description) ? Trl.T(isSupplement ? "Supplement" : "Discount") : booking.Description,
						Math.Abs(booking.Amount),
						booking.Type ?? (isSupplement ? FiscalDevice.DiscountSupplementType.SurchargeDepartment : FiscalDevice.DiscountSupplementType.DiscountDepartment),
						booking.Department);
				}
			}
			bookings.Clear();
		}

		private void Account(decimal amount, int department, string description, FiscalDevice.DiscountSupplementType? type)
		{
			Booking booking = bookings.Find(b => b.Department == department && b.Description == description && b.Type == type);
			if (booking == null)
			{
				booking = new Booking { Department = department, Description = description, Type = type };
				bookings.Add(booking);
			}
			booking.Amount += amount;
		}
	}
}
