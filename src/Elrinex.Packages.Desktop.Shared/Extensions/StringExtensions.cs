/*
 * Adds string helpers that split text into lines or cut out a range.
 */
using System;

namespace Elrinex.Packages.Desktop.Shared.Extensions
{
	public static class StringExtensions
	{
		public static string[] GetLines(this string text, bool removeEmptyEntries = true)
		{
			// Splits only on Environment.NewLine. Null text throws ArgumentNullException.
			string[]? lines = text?.Split(new string[] { Environment.NewLine }, removeEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
			if (lines == null)
			{
				throw new ArgumentNullException("text");
			}

			return lines;
		}

		public static string Extract(this string text, int start, int end)
		{
			// end is exclusive: Extract("abcdef", 1, 4) gives "bcd".
			return text.Substring(start, end - start);
		}
	}
}
