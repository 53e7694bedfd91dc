// Stand-in for the host program's device settings (QUAVORIX.Utilities): one device's KEY=VALUE section.
using System.Collections.Generic;
using System.IO;

namespace QUAVORIX.Utilities
{
	/// <summary>
	/// Settings of one device, as the host hands them to the device constructor and to CanInstantiate.
	/// Keys are case-sensitive.
	/// </summary>
	public class IniValue
	{
		private readonly Dictionary<string, string> values = new Dictionary<string, string>();

		/// <summary>Keys present, in the order they were given.</summary>
		public List<string> Parameters { get; } = new List<string>();

		public IniValue()
		{
		}

		public IniValue(IEnumerable<KeyValuePair<string, string>> pairs)
		{
			foreach (KeyValuePair<string, string> pair in pairs)
				Set(pair.Key, pair.Value);
		}

		/// <summary>
		/// Reads KEY=VALUE lines; blank lines, lines without '=', "[section]" lines and lines
		/// starting with ';' or '#' are skipped. Keys and values are trimmed.
		/// </summary>
		public static IniValue Load(string path)
		{
			IniValue ini = new IniValue();
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				int eq = line.IndexOf('=');
				if (eq <= 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("["))
					continue;
				ini.Set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
			}
			return ini;
		}

		private void Set(string key, string value)
		{
			if (!values.ContainsKey(key))
				Parameters.Add(key);
			values[key] = value;
		}

		/// <summary>Value of the key, or null when it is absent.</summary>
		public string ValueOf(string key)
		{
			return ValueOf(key, null);
		}

		/// <summary>Value of the key, or <paramref name="defaultValue"/> when it is absent.</summary>
		public string ValueOf(string key, string defaultValue)
		{
			string value;
			return values.TryGetValue(key, out value) ? value : defaultValue;
		}
	}
}
