/*
 * Reads and writes public instance properties by name through reflection. The untyped
 * GetPropertyValue walks a dotted path by recursion and also handles one integer indexer on a path
 * segment, such as "Items[2]". The generic overload, PropertyExists, GetProperty and
 * SetPropertyValue look up only a direct property name, with no path or indexer parsing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Elrinex.Packages.Desktop.Shared.Extensions;

namespace Elrinex.Packages.Desktop.Shared;

public static class Reflection
{
    public static object? GetPropertyValue(object obj, string propertyName)
    {
        if (obj == null) return null;

        // Splitting with a count of 2 keeps everything after the first dot together, so "A.B.C"
        // becomes ["A", "B.C"] and the remainder is resolved by the recursive call.
        var objectPath = propertyName.Split(['.'], 2, StringSplitOptions.RemoveEmptyEntries);

        if (objectPath.Length == 2)
        {
            // If an intermediate property is missing or null, the inner call returns null, and the
            // outer call then returns null at its first check instead of throwing.
            return GetPropertyValue(GetPropertyValue(obj, objectPath[0]), objectPath[1]);
        }

        var indexerStart = objectPath[0].IndexOf("[", StringComparison.Ordinal);

        if (indexerStart != -1)
        {
            var propName = objectPath[0].Substring(0, indexerStart);
            var r = obj.GetType().GetProperty(propName)?.GetValue(obj, null);

            if (r == null) return null;

            // For "Items[2]" the "Items" property is read, the text the Extract helper takes
            // between the brackets goes through Convert.ToInt32, and that number indexes the value
            // through dynamic dispatch, so any type with an int indexer works.
            return ((dynamic)r)[
                Convert.ToInt32(objectPath[0].Extract(indexerStart + 1, objectPath[0].IndexOf(']')))
            ];
        }

        return obj.GetType().GetProperty(objectPath[0])?.GetValue(obj, null);
    }

    [return: MaybeNull]
    public static T GetPropertyValue<T>(object obj, string propertyName)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));

        // An unknown property name yields default(T), while a value whose type cannot be cast to T
        // throws.
        return obj.GetType()
            .GetProperty(propertyName) is { } propInfo
            ? (T)propInfo.GetValue(obj, null)!
            : default!;
    }

    public static bool PropertyExists(object target, string propertyName) =>
        GetProperty(target, propertyName) != null;

    public static PropertyInfo? GetProperty(object target, string propertyName)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        return target.GetType().GetProperty(propertyName);
    }

    public static void SetPropertyValue(object obj, string propertyName, object value)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));

        var propInfo = obj.GetType().GetProperty(propertyName);
        // Unknown names and read-only properties are skipped without an error.
        if (propInfo is {CanWrite: true})
            propInfo.SetValue(obj, value, null);
    }
}
