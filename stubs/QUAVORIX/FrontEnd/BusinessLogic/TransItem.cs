// Stand-in for the host program's transaction items (QUAVORIX.FrontEnd.BusinessLogic): TransItem and the item kinds the plug-in reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QUAVORIX.FrontEnd.DataClasses;

namespace QUAVORIX.FrontEnd.BusinessLogic
{
	/// <summary>
	/// An item of a transaction; it can hold sub-items and named custom fields.
	/// </summary>
	public class TransItem
	{
		private readonly Dictionary<string, object> customFields = new Dictionary<string, object>();

		/// <summary>Sub-items (for a transaction: its articles, payments, ...).</summary>
		public List<TransItem> Items { get; } = new List<TransItem>();

		public virtual string Description
		{
			get { return string.Empty; }
		}

		/// <summary>Value of the custom field, or null when it is not set.</summary>
		public object GetCustomField(string name)
		{
			object value;
			return customFields.TryGetValue(name, out value) ? value : null;
		}

		public void SetCustomField(string name, object value)
		{
			customFields[name] = value;
		}

		/// <summary>Sub-items of the given type (or derived), at every depth.</summary>
		public IEnumerable GetItems(Type type)
		{
			return GetTransactionItems<TransItem>(true).Where(type.IsInstanceOfType).ToList();
		}

		/// <summary>Sub-items of type T, each before its own; with <paramref name="recursive"/> also those held by sub-items.</summary>
		public List<T> GetTransactionItems<T>(bool recursive)
		{
			List<T> found = new List<T>();
			foreach (TransItem item in Items)
			{
				if (item is T t)
					found.Add(t);
				if (recursive)
					found.AddRange(item.GetTransactionItems<T>(true));
			}
			return found;
		}
	}

	public class TransArticle : TransItem
	{
		public bool Deleted { get; set; }

		public bool Excluded { get; set; }

		public decimal DiscountedAmount { get; set; }

		public bool Subsidized { get; set; }

		public decimal SubsidizedAmount { get; set; }

		/// <summary>The menu article this article belongs to, or null.</summary>
		public TransArticle OwnerMenu { get; set; }
	}

	public class TransCustomer : TransItem
	{
		public DbCustomer Data { get; set; }

		public DbCustomer.Types CardType { get; set; }

		public PrepayMode PrepayMode { get; set; }
	}

	public class TransPayment : TransItem
	{
		public DbPayment Data { get; set; }

		public decimal Amount { get; set; }

		public bool IsPrepayment { get; set; }
	}

	public class TransPrepayment : TransItem
	{
		public Transaction OwnerTransaction { get; set; }

		public DbPayment.PaymentType Type { get; set; }
	}
}
