using System;
using System.Collections.Generic;
using System.Linq;
using QUAVORIX.Debug;
using System.Windows.Forms;
using QUAVORIX.FrontEnd.BusinessLogic;
using System.Text.RegularExpressions;
using QUAVORIX.DbHelper;
using QUAVORIX.FrontEnd.IO.PortsRT;
using FiscalPrinterEpsonFP90III.DataClasses;
using FiscalPrinterEpsonFP90III.IO;
using QUAVORIX.Translation;


namespace FiscalPrinterEpsonFP90III
{
	/// <summary>
	/// Commands regarding VAT group and department management
	/// </summary>
	public class VATDepartmentCommands
	{
		/// <summary>
		/// Command codes prefix every frame; the 42xx read codes are echoed at the start of the
		/// reply, which GetVATGroupPercent checks before parsing.
		/// </summary>
		protected const string cmdSetVATGroup = "4005";
		protected const string cmdGetVATGroup = "4205";
		protected const string cmdSetDepartment = "4002";
		protected const string cmdGetDepartment = "4202";

		private FiscalDevice myPrinter;
		private int myTimeout = FiscalDevice.MyTimeOut;

		public VATDepartmentCommands(FiscalDevice myPrinter)
		{
			this.myPrinter = myPrinter;
		}

		public void SetVATGroup(int group, decimal VATRate)
		{
			// Group 0 is rejected, and the upper bound is exclusive, so groups run from 1 to
			// NumberOfVATGroups - 1.
			myPrinter.Utils.Assert(group >= 1 && group < myPrinter.NumberOfVATGroups, "Invalid vat group for this printer");
			myPrinter.Utils.Assert(VATRate >= 0 && VATRate <= 99.99M, "Invalid vat rate");

			// Rate is sent in hundredths as four digits: 22.5% gives "4005" + "03" + "2250".
			string s = cmdSetVATGroup + group.ToString("00") + Convert.ToInt32(Math.Round(VATRate * 100, 0)).ToString("0000");
			string res;
			myPrinter.MyConnection.SendFrame(s, out res, myTimeout, Trl.T("Setting vat group ") + group.ToString() + Trl.T(" to ") + VATRate.ToString() + "%");
		}

		public decimal GetVATGroupPercent(int group)
		{
			myPrinter.Utils.AssertVatGroup(group);
			string s = cmdGetVATGroup + group.ToString("00");
			string res;
			myPrinter.MyConnection.SendFrame(s, out res, myTimeout, Trl.T("Reading VAT% currently assigned to VAT group ") + group.ToString());
			decimal result = 0;
			// A reply that does not start with the echoed command or is not exactly ten characters
			// leaves the result at 0, the same value as an unprogrammed group.
			if (!string.IsNullOrEmpty(res) && res.IndexOf(cmdGetVATGroup) == 0 && res.Length == 10)
			{
				// The last four digits are hundredths of a percent: "2200" becomes 22.00.
				result = SafeConvert.ToInt32(res.Substring(6)) / 100M;
			}
			return result;
		}

		/// <summary>
		/// Set department attributes
		/// </summary>
		/// <param name="departmentNumber">
		/// [01-99]
		/// </param>
		/// <param name="departmentDescription">
		/// Department description.
		/// Can be a string (preferably ASCII) with a max length of 20 characters
		/// </param>
		/// <param name="unitPrice1">
		/// [0.00-999999.99]
		/// </param>
		/// <param name="unitPrice2">
		/// [0.00-999999.99]
		/// </param>
		/// <param name="unitPrice3">
		/// [0.00-999999.99]
		/// </param>
		/// <param name="isSingleItemReceipt">
		/// "0"=General department, "1"=Single Item Receipt department
		/// </param>
		/// <param name="VATGroup">
		/// VAT group number to assign to department
		/// </param>
		/// <param name="priceLimit">
		/// [0.00-999999.99]
		/// </param>
		/// <param name="printGroup">
		/// [00-10]
		/// </param>
		/// <param name="productGroup">
		/// [00-10]
		/// </param>
		/// <param name="invoiceUnitOfMeasure">
		/// Invoice Unit Of Measure: A standard unit of quantity measurement,
		/// used for electronic invoicing. It can be a string with a max length of two characters.
		/// Internally the converter recognizes the following values:
		/// <list>
		/// <item>"KG": kilograms</item>
		/// <item>"SM": 1 square meter </item>
		/// <item>"MT": 1 meter</item>
		/// <item>"LT": 1 liter</item>
		/// <item>"MI": 1000 items</item>
		/// <item>"OP": 100 items</item>
		/// <item>"CT": 10 items</item>
		/// <item>"HT": 100 milliliters</item>
		/// <item>"GR": 100 grams</item>
		/// <item>"PZ": 1 item</item>
		/// </list>
		/// </param>
		public void SetDepartment(int departmentNumber, string departmentDescription,
			decimal unitPrice1, decimal unitPrice2, decimal unitPrice3,
			bool isSingleItemReceipt, int VATGroup, decimal priceLimit,
			int printGroup, int productGroup, string invoiceUnitOfMeasure)
		{
			myPrinter.Utils.Assert(departmentNumber >= 1 && departmentNumber <= 99, "Invalid department id: " + departmentNumber.ToString());
			// Descriptions longer than the 20-character field are cut rather than rejected.
			if (!string.IsNullOrEmpty(departmentDescription) && departmentDescription.Length > 20)
			{
				departmentDescription = departmentDescription.Substring(0, 20);
			}
			myPrinter.Utils.AssertVatGroup(VATGroup);
			myPrinter.Utils.Assert(printGroup >= 0 && printGroup <= 10, "Invalid print group");
			myPrinter.Utils.Assert(productGroup >= 0 && productGroup <= 10, "Invalid product group");
			// The unit of measure field is two characters; longer values are cut. Null is appended
			// as nothing.
			if (!string.IsNullOrEmpty(invoiceUnitOfMeasure) && invoiceUnitOfMeasure.Length > 2)
			{
				invoiceUnitOfMeasure = invoiceUnitOfMeasure.Substring(0, 2);
			}

			if (departmentDescription == null)
			{
				departmentDescription = "";
			}

			// Fixed-width frame: the description is padded to 20 so that every later field lands
			// at a fixed offset.
			string s = cmdSetDepartment
				+ departmentNumber.ToString("00")
				+ departmentDescription.PadRight(20)
				+ myPrinter.Utils.FormatPrice(unitPrice1)
				+ myPrinter.Utils.FormatPrice(unitPrice2)
				+ myPrinter.Utils.FormatPrice(unitPrice3)
				+ (isSingleItemReceipt ? "1" : "0")
				+ VATGroup.ToString("00")
				+ myPrinter.Utils.FormatPrice(priceLimit)
				+ printGroup.ToString("00")
				+ productGroup.ToString("00")
				+ invoiceUnitOfMeasure;
			string res;

			myPrinter.MyConnection.SendFrame(s, out res, myTimeout, Trl.T("Setting department ") + departmentNumber.ToString() + ": " + departmentDescription);
		}

		/// <summary>
		/// Get department attributes
		/// </summary>
		/// <param name="departmentNumber">
		/// [01-99]
		/// </param>
		/// <param name="departmentDescription" type="out string">
		/// Department description obtained from printer
		/// </param>
		/// <param name="unitPrice1" type="out decimal">
		/// [0.00-999999.99]
		/// </param>
		/// <param name="unitPrice2" type="out decimal">
		/// [0.00-999999.99]
		/// </param>
		/// <param name="unitPrice3" type="out decimal">
		/// [0.00-999999.99]
		/// </param>
		/// <param name="isSingleItemReceipt" type="out bool">
		/// false="0"=General department, true="1"=Single Item Receipt department
		/// </param>
		/// <param name="VATGroup" type="out int">
		/// VAT group number assigned to department
		/// </param>
		/// <param name="priceLimit" type="out decimal">
		/// [0.00-999999.99]
		/// </param>
		/// <param name="printGroup" type="out int">
		/// [00-10]
		/// </param>
		/// <param name="productGroup" type="out int">
		/// [00-10]
		/// </param>
		/// <param name="invoiceUnitOfMeasure" type="out string">
		/// Invoice Unit Of Measure: A standard unit of quantity measurement,
		/// used for electronic invoicing. It can be a string with a max length of two characters.
		/// Possible values are:
		/// <list>
		/// <item>"KG": kilograms</item>
		/// <item>"SM": 1 square meter </item>
		/// <item>"MT": 1 meter</item>
		/// <item>"LT": 1 liter</item>
		/// <item>"MI": 1000 items</item>
		/// <item>"OP": 100 items</item>
		/// <item>"CT": 10 items</item>
		/// <item>"HT": 100 milliliters</item>
		/// <item>"GR": 100 grams</item>
		/// <item>"PZ": 1 item</item>
		/// </list>
		/// </param>
		public bool GetDepartment(int departmentNumber, out string departmentDescription,
			out decimal unitPrice1, out decimal unitPrice2, out decimal unitPrice3,
			out bool isSingleItemReceipt, out int VATGroup, out decimal priceLimit,
			out int printGroup, out int productGroup, out string invoiceUnitOfMeasure)
		{
			// All outputs are zeroed first so that callers get defined values when the printer
			// returns nothing.
			bool retVal = false;

			departmentDescription = null;
			unitPrice1 = 0;
			unitPrice2 = 0;
			unitPrice3 = 0;
			isSingleItemReceipt = false;
			VATGroup = 0;
			priceLimit = 0;
			printGroup = 0;
			productGroup = 0;
			invoiceUnitOfMeasure = null;

			myPrinter.Utils.Assert(departmentNumber >= 1 && departmentNumber <= 99, "Invalid department id: " + departmentNumber.ToString());
			string s = cmdGetDepartment + departmentNumber.ToString("00");
			string res;
			myPrinter.MyConnection.SendFrame(s, out res, myTimeout, Trl.T("Querying information for department ") + departmentNumber.ToString());
			if (!string.IsNullOrEmpty(res))
			{
				// Offsets mirror the SetDepartment layout after a six-character echo: description
				// 20, three prices of 9, flag 1, group 2, limit 9, two groups of 2, unit 2. A
				// shorter reply throws.
				departmentDescription = res.Substring(6, 20);
				unitPrice1 = myPrinter.Utils.ParsePrice(res.Substring(26, 9));
				unitPrice2 = myPrinter.Utils.ParsePrice(res.Substring(35, 9));
				unitPrice3 = myPrinter.Utils.ParsePrice(res.Substring(44, 9));
				isSingleItemReceipt = (int.Parse(res.Substring(53, 1)) > 0);
				VATGroup = int.Parse(res.Substring(54, 2));
				priceLimit = myPrinter.Utils.ParsePrice(res.Substring(56, 9));
				printGroup = int.Parse(res.Substring(65, 2));
				productGroup = int.Parse(res.Substring(67, 2));
				invoiceUnitOfMeasure = res.Substring(69, 2);

				retVal = true;
			}

			return retVal;
		}
	}

	/// <summary>
	/// Facade the fiscal device uses to turn a VAT percentage into a department number.
	/// </summary>
	public class VATDepartmentizer
	{
		internal VATDepartmentManager myVatDepartmentManager;

		public VATDepartmentizer(FiscalDevice myPrinter, int numOfProgrammableDepartments)
		{
			// Caches are trusted only when no IP address is configured, i.e. on a serial
			// connection.
			myVatDepartmentManager = new VATDepartmentManager(new VATDepartmentCommands(myPrinter), string.IsNullOrEmpty(myPrinter.IPAddress), numOfProgrammableDepartments);
		}

		public void NewTransaction()
		{
			myVatDepartmentManager.NewTransaction();
		}

		public int GetDepartment(decimal VATPercent)
		{
			return myVatDepartmentManager.GetOrSetDepartment(VATPercent);
		}

		public decimal GetVatPercent(int numDepartment)
		{
			return myVatDepartmentManager.GetVatPercent(numDepartment);
		}
	}

	/// <summary>
	/// Maps VAT percent to VAT group and VAT group to department. It programs free printer
	/// registers on demand and caches both maps.
	/// </summary>
	internal class VATDepartmentManager
	{
		#region constants
		protected const string DepartmentPrefix = "Dep. VAT ";
		/// <summary>
		/// Departments 1..99 exist; the top NumberOfProgrammableDepartments of them are the ones
		/// this class may reprogram.
		/// </summary>
		protected const int NumDepartments = 100;
		protected const int ReservedVATGroupsFirstIndex = 10;
		#endregion constants

		#region protected fields
		protected bool TrustCaches;
		protected VATDepartmentCommands MyDevice;
		public int NumberOfProgrammableDepartments = 10;
		protected Dictionary<decimal, int> VATGroupsByVATPercent = new Dictionary<decimal, int>();
		protected Dictionary<int, int> DepartmentsByVATGroup = new Dictionary<int, int>();
		#endregion protected fields

		#region c-tor
		public VATDepartmentManager(VATDepartmentCommands myDevice, bool trustCaches, int numOfProgrammableDepartments)
		{
			MyDevice = myDevice;
			TrustCaches = trustCaches;
			NumberOfProgrammableDepartments = numOfProgrammableDepartments;
		}
		#endregion c-tor

		#region Interface
		public void ResetDeviceProgrammableRegisters()
		{
			ClearCaches();
		}

		public void NewTransaction()
		{
		}

		/// <summary>
		/// Returns the device's VAT group corresponding to
		/// the specified percentage VAT rate.<br />
		/// <list type="bullet">
		/// <item>Checks if cache is valid</item>
		/// <item>Checks if there already is a group with required rate</item>
		/// <item>Checks the whole device for groups with required rate</item>
		/// <item>If not found among programmable groups, set the first one
		/// with rate ZERO to desired percentage rate</item>
		/// </list>
		/// </summary>
		/// <param name="requestedVATPercent">
		/// '0.00' .. '99.99'
		/// </param>
		public int GetOrSetVATGroup(decimal requestedVATPercent)
		{
			// sanity check and default case
			int result = (requestedVATPercent == 0M) ? 0 :
				VATGroupsByVATPercent.ContainsKey(requestedVATPercent) ?
				VATGroupsByVATPercent[requestedVATPercent] : -1;

			// not in cache
			if (result < 0)
			{
				// Any printer error falls back to the nearest cached rate instead of failing the
				// sale.
				try
				{
					int i;
					decimal vatPercOfCurrentGroup = decimal.MinValue;
					List<int> unusedIndexes = new List<int>();

					// Scans every group and refreshes the cache along the way, so a later request
					// can hit without another printer round trip.
					for (i = 1; i < FiscalDevice.MyInstance.NumberOfVATGroups; i++)
					{
						// get vat perc. of current group
						vatPercOfCurrentGroup = MyDevice.GetVATGroupPercent(i);
						// update cache
						UpdateCachedVATPercentGroup(vatPercOfCurrentGroup, i);

						// found
						if (vatPercOfCurrentGroup == requestedVATPercent)
						{
							break;
						}

						// not found
						if ((i > 0) && (vatPercOfCurrentGroup == 0M))
						{
							unusedIndexes.Add(i);
						}
					}

					// found after loop over all groups
					if (vatPercOfCurrentGroup == requestedVATPercent)
					{
						// i is kept after the loop: on break it is the matching group.
						result = i;
					}
					else
					{
						// not found
						result = GetProgrammableVATGroupIndex(unusedIndexes, requestedVATPercent);
						// Groups reading 0% count as free; the first one is reprogrammed to the
						// requested rate.
						MyDevice.SetVATGroup(result, requestedVATPercent);
						UpdateCachedVATPercentGroup(requestedVATPercent, result);
					}
				}
				catch (Exception x)
				{
					FiscalDevice.MyInstance.Utils.Log("Could not get VAT register for " + requestedVATPercent.ToString() + "%", x);
					result = GetClosestVATGroup(requestedVATPercent);
				}
			}

			if (result < 0)
			{
				result = 0;
				Trace.Log("Could not obtain from fiscal device any VAT group set to " + requestedVATPercent.ToString() + "%: defaulting to VAT group = " + result.ToString());
			}

			return result;
		}

		public int GetOrSetDepartment(decimal requestedVATPercent)
		{
			// default result
			int result = 1;
			// When the device is not in TR mode, every sale goes to department 1.
			if (!FiscalDevice.MyInstance.isTR)
			{
				return result;
			}
			// get or set VAT Group
			int vatGroupNum = GetOrSetVATGroup(requestedVATPercent);
			// read cache
			result = DepartmentsByVATGroup.ContainsKey(vatGroupNum) ?
				result = DepartmentsByVATGroup[vatGroupNum] : -1;

			// nothing found
			if (result < 0)
			{
				try
				{
					List<int> unusedIndexes = new List<int>();
					int departmentVatGroupNum = Int32.MinValue;
					string zeroVatDescription = GetDepartmentDescription(0);
					string departmentDescription;
					decimal departmentUnitPrice1;
					decimal departmentUnitPrice2;
					decimal departmentUnitPrice3;
					bool departmentIsSingleItemReceipt;
					decimal departmentPriceLimit;
					int departmentPrintGroup;
					int departmentProductGroup;
					string departmentInvoiceUnitOfMeasure;

					// loop over all programmable departments
					result = FirstProgrammableDepartment;

					for (; result < NumDepartments; result++)
					{
						// get department info
						MyDevice.GetDepartment(result, out departmentDescription, out departmentUnitPrice1, out departmentUnitPrice2, out departmentUnitPrice3, out departmentIsSingleItemReceipt, out departmentVatGroupNum, out departmentPriceLimit, out departmentPrintGroup, out departmentProductGroup, out departmentInvoiceUnitOfMeasure);

						// update cache
						UpdateCachedVATDepartment(departmentVatGroupNum, result);

						// found one associated with specified group
						if (departmentVatGroupNum == vatGroupNum)
						{
							break;
						}

						// A department counts as free when its description starts with the 0%
						// description written by ResetProgrammableDepartments.
						if ((departmentDescription.IndexOf(zeroVatDescription) == 0) && (result > FirstProgrammableDepartment))
						{
							unusedIndexes.Add(result);
						}
					}

					// Reached when the loop ended without a match, including when it ran to
					// NumDepartments.
					if (departmentVatGroupNum != vatGroupNum)
					{
						result = GetProgrammableDepartmentIndex(unusedIndexes);
						MyDevice.SetDepartment(result, GetDepartmentDescription(requestedVATPercent),
							0M, 0M, 0M, false, vatGroupNum, 0M, 0, 0, null);
						UpdateCachedVATDepartment(vatGroupNum, result);
					}
				}
				catch (Exception x)
				{
					FiscalDevice.MyInstance.Utils.Log("Could not query or set department", x);
					result = GetClosestDepartment(requestedVATPercent);
				}
			}

			// Zero or negative means no department could be found; department 1 is used as a last
			// resort.
			if (result <= 0)
			{
				result = 1;
				Trace.Log("Could not obtain from fiscal device any department assigned to VAT = "
					+ requestedVATPercent.ToString() + "%; Defaulting to department " + result.ToString());
			}
			return result;
		}

		public decimal GetVatPercent(int departmentNumber)
		{
			decimal result = default(decimal);
			try
			{
				// Single throws if the department is missing or duplicated in the cache; both
				// cases surface as "not programmed".
				int vatGroup = DepartmentsByVATGroup.Single(depVat => depVat.Value == departmentNumber).Key;
				result = VATGroupsByVATPercent.Single(grpPerc => grpPerc.Value == vatGroup).Key;
			}
			catch
			{
				throw new ApplicationException(
					string.Format("Department {0} is not currently programmed on TR", departmentNumber));
			}
			return result;
		}
		#endregion Interface

		#region protected methods
		protected string GetDepartmentDescription(decimal VATPercent)
		{
			return DepartmentPrefix + VATPercent.ToString() + "%";
		}

		/// <summary>
		/// Nearest cached rate by absolute difference; returns -1 when the cache is empty.
		/// </summary>
		protected int GetClosestVATGroup(decimal requestedVATPercent)
		{
			int result = -1;
			decimal closestPercent = decimal.MaxValue;

			foreach (decimal percent in VATGroupsByVATPercent.Keys)
			{
				if (Math.Abs(percent - requestedVATPercent) < Math.Abs(closestPercent - requestedVATPercent))
				{
					closestPercent = percent;
					result = VATGroupsByVATPercent[percent];
				}
			}

			if (result >= 0)
			{
				Trace.Log("Adopting VAT% = " + closestPercent.ToString() + " instead of " + requestedVATPercent.ToString() + "%");
			}
			return result;
		}

		/// <summary>
		/// Like GetClosestVATGroup, but only groups that already have a cached department are
		/// considered.
		/// </summary>
		protected int GetClosestDepartment(decimal requestedVATPercent)
		{
			int result = -1;
			decimal closestPercent = decimal.MaxValue;

			foreach (decimal percent in VATGroupsByVATPercent.Keys)
			{
				int group = VATGroupsByVATPercent[percent];
				if ((Math.Abs(percent - requestedVATPercent) < Math.Abs(closestPercent - requestedVATPercent)) && DepartmentsByVATGroup.ContainsKey(group))
				{
					closestPercent = percent;
					result = DepartmentsByVATGroup[group];
				}
			}

			if (result >= 0)
			{
				Trace.Log("Adopted department " + result.ToString() + " having VAT% = " + closestPercent.ToString() + " instead of " + requestedVATPercent.ToString() + "%");
			}
			return result;
		}

		protected int GetProgrammableDepartmentIndex(List<int> availableIndexes)
		{
			int result = -1;
			if (availableIndexes != null && availableIndexes.Count > 0)
			{
				result = availableIndexes[0];
				availableIndexes.Remove(result);
			}
			if (result < 0)
			{
				throw new ApplicationException("Could not program department register on fiscal device");
			}
			return result;
		}

		protected int FirstProgrammableDepartment
		{
			get
			{
				// Default 10 gives departments 90..99.
				return NumDepartments - NumberOfProgrammableDepartments;
			}
		}

		/// <summary>
		/// Takes the first free group other than 0 and removes it from the list. Throws when none
		/// is left. A 0% request always maps to group 0.
		/// </summary>
		protected int GetProgrammableVATGroupIndex(List<int> unusedIndexes, decimal VATPercent)
		{
			int outVal = -1;
			if (VATPercent == 0M)
			{
				outVal = 0;
			}
			else
			{
				// find the first non-zero vat group that has 0% VAT,
				// so the fiscal printer command can set it to the requested vat percentage
				foreach (int index in unusedIndexes)
				{
					if (index == 0)
					{
						continue;
					}
					outVal = index;
					unusedIndexes.Remove(outVal);
					break;
				}
			}
			if (outVal < 0)
			{
				throw new ApplicationException("No more available VAT registers");
			}
			return outVal;
		}

		protected void ResetProgrammableVATGroups()
		{
			// Groups from ReservedVATGroupsFirstIndex upward are never reset.
			for (int i = 1;
				i < FiscalDevice.MyInstance.NumberOfVATGroups && i < ReservedVATGroupsFirstIndex; i++)
			{
				MyDevice.SetVATGroup(i, 0.0M);
			}
		}

		protected void ResetProgrammableDepartments()
		{
			// reset department for normal articles
			for (int i = FirstProgrammableDepartment; i < NumDepartments; i++)
			{
				MyDevice.SetDepartment(i, GetDepartmentDescription(0M), 0M, 0M, 0M, false, 0, 0M, 0, 0, null);
			}
		}

		protected void UpdateCachedVATPercentGroup(decimal myVATPercent, int myVATGroupIndex)
		{
			UpdateCachePurgingOldValue<decimal>(VATGroupsByVATPercent, myVATPercent, myVATGroupIndex);
		}

		protected void UpdateCachedVATDepartment(int myVATIndex, int myDepartmentIndex)
		{
			UpdateCachePurgingOldValue<int>(DepartmentsByVATGroup, myVATIndex, myDepartmentIndex);
		}

		/// <summary>
		/// Keeps the value side unique: when another key already maps to myValue, that key is
		/// dropped first. This way a register reprogrammed to a new rate does not leave a stale
		/// mapping.
		/// </summary>
		private void UpdateCachePurgingOldValue<T>(Dictionary<T, int> myDictionary, T myKey, int myValue)
		{
			if (myDictionary.ContainsValue(myValue))
			{
				if (!myDictionary.ContainsKey(myKey) || (myDictionary[myKey] != myValue))
				{
					T keyForAddedValue = myKey;
					foreach (T key in myDictionary.Keys)
					{
						if (myDictionary[key] == myValue)
						{
							keyForAddedValue = key;
							break;
						}
					}
					myDictionary.Remove(keyForAddedValue);
				}
			}
			myDictionary[myKey] = myValue;
		}

		protected void ClearCaches()
		{
			VATGroupsByVATPercent.Clear();
			DepartmentsByVATGroup.Clear();
		}
		#endregion protected methods
	}
}
