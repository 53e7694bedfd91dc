// Stand-in for the host program's translation service (QUAVORIX.Translation): no dictionary, the text comes back as written, formatted with its arguments.
using System;
using System.Reflection;

namespace QUAVORIX.Translation
{
	public static class Trl
	{
		/// <summary>Formats the text with its arguments; without arguments it comes back as it is.</summary>
		public static string T(this string text, params object[] args)
		{
			if (text == null || args == null || args.Length == 0)
				return text;
			return string.Format(text, args);
		}

		/// <summary>The text of the value's Trl_T attribute, or the value's name.</summary>
		public static string TrlEnum(this Enum value)
		{
			FieldInfo field = value.GetType().GetField(value.ToString());
			Trl_TAttribute attribute = field == null ? null : (Trl_TAttribute)Attribute.GetCustomAttribute(field, typeof(Trl_TAttribute));
			return attribute != null ? attribute.Text : value.ToString();
		}
	}

	/// <summary>Display text of an enum value.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class Trl_TAttribute : Attribute
	{
		public string Text { get; }

		public Trl_TAttribute(string text)
		{
			Text = text;
		}
	}
}
