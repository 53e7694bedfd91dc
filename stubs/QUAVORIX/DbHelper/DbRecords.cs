// Stand-in for the host program's database records (QUAVORIX.DbHelper): statement batches, column-indexed records, extra fields.
using System.Collections.Generic;

namespace QUAVORIX.DbHelper
{
	/// <summary>Batch of SQL statements run in order by LocalDB.InsertComplexRecord.</summary>
	public class DbComplexRecord
	{
		public List<string> PreStatements { get; } = new List<string>();
	}

	/// <summary>One row for a table, indexed by column name; written by LocalDB.InsertPluginRecord.</summary>
	public class DbGenericRecord
	{
		internal string TableName { get; private set; }

		/// <summary>Columns in the order they were first set.</summary>
		internal List<KeyValuePair<string, object>> Fields { get; } = new List<KeyValuePair<string, object>>();

		public void SetTableName(string name)
		{
			TableName = name;
		}

		public object this[string column]
		{
			set
			{
				int i = Fields.FindIndex(f => f.Key == column);
				if (i < 0)
					Fields.Add(new KeyValuePair<string, object>(column, value));
				else
					Fields[i] = new KeyValuePair<string, object>(column, value);
			}
		}
	}

	/// <summary>A column of a record that has no property of its own.</summary>
	public class NonStandardField
	{
		public object Value { get; set; }
	}
}
