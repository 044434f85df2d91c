namespace Elrinex.Desktop.Common.Extensions;

public static class CollectionExtensions
{
    /// <summary>
    /// Removes the last item of the list.
    /// </summary>
    public static void RemoveLast<T>(this IList<T> list)
    {
        // An empty list has no last item, and RemoveAt(-1) throws.
        list.RemoveAt(list.Count - 1);
    }
}
