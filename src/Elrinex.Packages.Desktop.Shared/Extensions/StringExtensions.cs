using System;

namespace Elrinex.Packages.Desktop.Shared.Extensions
{
	public static class StringExtensions
	{
		public static string[] GetLines(this string text, bool removeEmptyEntries = true)
		{
			string[]? array = text?.Split(new string[1] { Environment.NewLine }, removeEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
			if (array == null)
			{
				throw new ArgumentNullException("text");
			}

			return array;
		}

		public static string Extract(this string text, int start, int end)
		{
			int startIndex = start;
			return text.Substring(startIndex, end - start);
		}
	}
}
