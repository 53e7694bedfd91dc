// Stand-in for the host program's sale data classes (QUAVORIX.FrontEnd.DataClasses): customer, discount, operator, payment, prepay mode.
namespace QUAVORIX.FrontEnd.DataClasses
{
	public class DbCustomer
	{
		public enum Types
		{
			None,
			PrepayCard
		}

		public PrepayMode CurrentPrepayMode { get; set; }
	}

	public enum PrepayMode
	{
		Read,
		BruttoIVA
	}

	public class DbDiscount
	{
		/// <summary>What a discount applies to; the numbers are the applied-on/@numeric-value codes of the transaction XML.</summary>
		public enum ApplicationType
		{
			Subtotal = 0,
			Total = 1,
			NetItem = 2,
			NonFoodItem = 3
		}
	}

	public class DbOperator
	{
	}

	public class DbPayment
	{
		/// <summary>Names match the payment type attribute of the transaction XML (compared ignoring case).</summary>
		public enum PaymentType
		{
			Cash,
			Currency,
			CreditCard,
			Cheque,
			Voucher,
			Debitor,
			Subsidy,
			CustomerCard
		}

		public int ID { get; set; }

		public PaymentType Type { get; set; }
	}
}
