namespace Elrinex.Desktop.Common.Helpers;

public static class DirectoryHelper
{
    /// <summary>
    /// True when the path holds a character outside 7-bit ASCII (e.g. a user folder named in a non-Latin script).
    /// </summary>
    public static bool DoesPathContainNonAscii(string path)
    {
        // This compares UTF-16 code units; 0x7F and below count as ASCII.
        return path.Any(c => c > 0x7F);
    }
}
