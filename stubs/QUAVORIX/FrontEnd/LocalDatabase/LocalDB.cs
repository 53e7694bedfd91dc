// Stand-in for the host program's local database (QUAVORIX.FrontEnd.LocalDatabase.LocalDB): the plug-in's SQL runs on one SQLite file.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Data.Sqlite;
using QUAVORIX.DbHelper;
using QUAVORIX.FrontEnd.DataClasses;

namespace QUAVORIX.FrontEnd.LocalDatabase
{
	/// <summary>
	/// Local database on an SQLite file. Each call opens its own connection. Dates are stored as
	/// text in the SqlHelper.TO_DATE form. The "central" database is the same file.
	/// </summary>
	public class LocalDB
	{
		private readonly string connectionString;

		/// <summary>Opens (creating if missing) <paramref name="file"/> and creates the missing tables of schema.sql.</summary>
		public LocalDB(string file)
		{
			connectionString = "Data Source=" + file;
			LocalDbDirectory = Path.GetDirectoryName(Path.GetFullPath(file)) + Path.DirectorySeparatorChar;
			using (StreamReader reader = new StreamReader(typeof(LocalDB).Assembly.GetManifestResourceStream("schema.sql")))
				Execute(reader.ReadToEnd());
		}

		/// <summary>Directory of the database file, ending with a separator.</summary>
		public string LocalDbDirectory { get; }

		/// <summary>Whether the central database is reachable (set by the caller).</summary>
		public bool Online { get; set; }

		public DbSystemParameters SystemParameters { get; set; } = new DbSystemParameters();

		/// <summary>This till: the first row of table tills; null when empty.</summary>
		public DbTill Till
		{
			get { return Map<DbTill>(Query("SELECT * FROM tills ORDER BY id")).FirstOrDefault(); }
		}

		/// <summary>The first row of table shops; null when empty.</summary>
		public DbShop Shop
		{
			get { return Map<DbShop>(Query("SELECT * FROM shops ORDER BY id")).FirstOrDefault(); }
		}

		/// <summary>The rows of table vats.</summary>
		public List<DbVat> Vats
		{
			get { return ToVats(Query("SELECT * FROM vats ORDER BY id")); }
		}

		/// <summary>The vats row with that id, or null. vats has no validity dates, so <paramref name="date"/> is not used.</summary>
		public DbVat GetVatByID(int id, DateTime date)
		{
			return ToVats(Query("SELECT * FROM vats WHERE id = @p0", id)).FirstOrDefault();
		}

		public DataTable ExecuteDataTable(string sql)
		{
			return Query(sql);
		}

		public DataTable CentralDbSelectDataTable(string sql)
		{
			return Query(sql);
		}

		public object ExecuteScalar(string sql)
		{
			using (SqliteConnection connection = Open())
			using (SqliteCommand command = new SqliteCommand(sql, connection))
				return command.ExecuteScalar();
		}

		public bool TableExists(string table)
		{
			return Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @p0", table).Rows.Count > 0;
		}

		/// <summary>
		/// Rows as objects of <typeparamref name="T"/>: each column sets the property of the same
		/// name compared ignoring case and underscores (rt_vat_lab to RTVatLab); NULL leaves the default.
		/// </summary>
		public T[] SelectObjectArray<T>(string sql) where T : new()
		{
			return Map<T>(Query(sql)).ToArray();
		}

		/// <summary>The first row as in SelectObjectArray, or null when there is none. The flag is not used.</summary>
		public T SelectObject<T>(string sql, bool b) where T : class, new()
		{
			return Map<T>(Query(sql)).FirstOrDefault();
		}

		/// <summary>Runs the record's statements in order.</summary>
		public void InsertComplexRecord(DbComplexRecord record)
		{
			foreach (string statement in record.PreStatements)
				Execute(statement);
		}

		/// <summary>Inserts the record's columns into its table.</summary>
		public void InsertPluginRecord(DbGenericRecord record)
		{
			string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", record.TableName,
				string.Join(", ", record.Fields.Select(f => f.Key)),
				string.Join(", ", record.Fields.Select((f, i) => "@p" + i)));
			Execute(sql, record.Fields.Select(f => f.Value).ToArray());
		}

		private SqliteConnection Open()
		{
			SqliteConnection connection = new SqliteConnection(connectionString);
			connection.Open();
			return connection;
		}

		/// <summary>Binds <paramref name="values"/> as @p0, @p1, ...; dates as text in the TO_DATE form.</summary>
		private static SqliteCommand Command(string sql, SqliteConnection connection, object[] values)
		{
			SqliteCommand command = new SqliteCommand(sql, connection);
			for (int i = 0; i < values.Length; i++)
			{
				object v = values[i] is DateTime d ? d.ToString(SqlHelper.DateFormat, CultureInfo.InvariantCulture) : values[i];
				command.Parameters.AddWithValue("@p" + i, v ?? DBNull.Value);
			}
			return command;
		}

		/// <summary>Runs <paramref name="sql"/> with <paramref name="values"/> bound as @p0, @p1, ...</summary>
		public void Execute(string sql, params object[] values)
		{
			using (SqliteConnection connection = Open())
			using (SqliteCommand command = Command(sql, connection, values))
				command.ExecuteNonQuery();
		}

		private DataTable Query(string sql, params object[] values)
		{
			DataTable table = new DataTable();
			using (SqliteConnection connection = Open())
			using (SqliteCommand command = Command(sql, connection, values))
			using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
				adapter.Fill(table);
			return table;
		}

		private static IEnumerable<T> Map<T>(DataTable table) where T : new()
		{
			Dictionary<string, PropertyInfo> properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToDictionary(p => p.Name.ToLowerInvariant());
			foreach (DataRow row in table.Rows)
			{
				T item = new T();
				foreach (DataColumn column in table.Columns)
				{
					PropertyInfo property;
					if (row[column] != DBNull.Value && properties.TryGetValue(column.ColumnName.Replace("_", "").ToLowerInvariant(), out property))
						property.SetValue(item, Convert.ChangeType(row[column], property.PropertyType, CultureInfo.InvariantCulture));
				}
				yield return item;
			}
		}

		private static List<DbVat> ToVats(DataTable table)
		{
			List<DbVat> vats = new List<DbVat>();
			foreach (DataRow row in table.Rows)
			{
				DbVat vat = new DbVat { Code = SafeConvert.ToString(row["code"]) };
				foreach (DataColumn column in table.Columns)
					vat.OtherFields[column.ColumnName] = row[column];
				vats.Add(vat);
			}
			return vats;
		}
	}
}
