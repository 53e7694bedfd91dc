// Stand-in for the host program's device settings (QUAVORIX.Utilities): one device's KEY=VALUE section.
using System.Collections.Generic;
using System.IO;
using System.Linq;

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

		public IniValue(IEnumerable<KeyValuePair<string, string>> pairs)
		{
			foreach (KeyValuePair<string, string> pair in pairs)
			{
				if (!values.ContainsKey(pair.Key))
					Parameters.Add(pair.Key);
				values[pair.Key] = pair.Value;
			}
		}

		/// <summary>Reads KEY=VALUE lines (lines without '=' are skipped); keys and values are trimmed.</summary>
		public static IniValue Load(string path)
		{
			return new IniValue(File.ReadAllLines(path).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
				.Select(p => new KeyValuePair<string, string>(p[0].Trim(), p[1].Trim())));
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
