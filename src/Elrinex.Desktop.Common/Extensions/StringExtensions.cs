namespace Elrinex.Desktop.Common.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// The first <paramref name="maxLength"/> characters of the string, or the whole string when it is shorter.
    /// </summary>
    public static string SubstringStart(this string value, int maxLength)
    {
        // This counts UTF-16 code units. A negative maxLength makes Substring throw.
        return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }
}
