/*
 * Loads each assembly in the application base directory that matches a file pattern and returns
 * selected public concrete classes sorted by name. Both discovery methods share LoadTypes, which
 * keeps visible non-abstract classes and, on a ReflectionTypeLoadException, falls back to the
 * types that did load. DiscoverTypes then keeps classes that implement at least one interface.
 * DiscoverTypesWithAttribute keeps those that carry a given attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elrinex.Packages.Desktop.Shared.Services.IoC;

/// <summary>
/// Common helper and extension methods for dealing with types.
/// Primarily geared towards streamlining reflection specific features.
/// </summary>
public static class TypeHelper
{
    /// <summary>
    /// Discover all types for the search pattern in the application base directory.
    /// </summary>
    public static IEnumerable<Type> DiscoverTypes(string searchPattern = "*.dll")
    {
        var result = new List<Type>();

        var basePath = AppContext.BaseDirectory;
        // GetDirectoryName strips the trailing separator of the base directory and leaves the
        // directory itself.
        var path = Path.GetDirectoryName(basePath);

        if (path == null) return result.ToList();
        var binFiles = Directory.GetFiles(path, searchPattern).ToList();

        // LoadFrom throws for a matching file that is not a valid assembly, which stops the whole
        // discovery.
        var assemblies = binFiles.Select(Assembly.LoadFrom).ToList();
        var types = LoadTypes(assemblies);
        // Classes that implement no interface, such as plain data models, are dropped.
        result.AddRange(types.Where(t => t.IsClass && t.GetInterfaces().Length != 0));

        // Sorting is by simple name, not full name; the stable OrderBy keeps assembly order among
        // equal names.
        return result.OrderBy(x => x.Name).ToList();
    }

    public static IEnumerable<Type> DiscoverTypesWithAttribute(Type attributeType, string searchPattern = "Elrinex*.dll")
    {
        var result = new List<Type>();

        var basePath = AppContext.BaseDirectory;
        var path = Path.GetDirectoryName(basePath);
        if (path == null) return result;
        var binFiles = Directory.GetFiles(path, searchPattern).ToList();

        var assemblies = binFiles.Select(Assembly.LoadFrom).ToList();
        var types = LoadTypes(assemblies);
        result.AddRange(types.Where(t => t.IsClass && t.GetCustomAttribute(attributeType) != null));


        return result.OrderBy(x => x.Name).ToList();
    }

    private static IEnumerable<Type> LoadTypes(IEnumerable<Assembly> assemblies, bool skipOnError = true)
    {
        return assemblies.SelectMany(a =>
        {
            IEnumerable<TypeInfo> types;

            try
            {
                types = a.DefinedTypes;
            }
            catch (ReflectionTypeLoadException ex)
            {
                // With the default skipOnError, one broken type does not drop the rest of its
                // assembly.
                if (!skipOnError)
                    throw;

                // Entries for types that failed to load are null and are filtered out.
                types = ex.Types
                          .Where(t => t != null)!
                          .Select(t => t!.GetTypeInfo());
            }

            // Static classes count as abstract and are excluded, and IsVisible also drops public
            // classes nested inside non-public ones.
            return types.Where(ti => ti is
                                   {
                                       IsClass: true,
                                       IsAbstract: false,
                                   } &&
                                   ti is { IsValueType: false } &&
                                   ti.IsVisible)
                        .Select(ti => ti.AsType());
        });
    }
}
