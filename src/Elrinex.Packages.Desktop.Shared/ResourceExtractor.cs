/*
 * Copies embedded manifest resources out of an assembly, either as UTF-8 text or as a file on
 * disk. Both extract methods read the whole resource into a byte array sized by the stream length.
 * ExtractToFile writes to the given path, or, when none is given, to a Resources folder under the
 * application base directory. The overload without an assembly uses the entry assembly and falls
 * back to the executing one.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

// ReSharper disable once CheckNamespace

namespace Elrinex.Packages.Desktop.Shared;

public static class ResourceExtractor
{
    public static string GetExecutingAssemblyFolder()
    {
        // AppContext.BaseDirectory ends with a separator, so GetDirectoryName only strips that
        // separator and returns the base directory itself.
        return Path.GetDirectoryName(AppContext.BaseDirectory)!;
    }

    public static string ExtractAsString(Assembly asm, string resourceName)
    {
        using Stream stream = asm.GetManifestResourceStream(resourceName);

        // GetManifestResourceStream returns null for a name that is not embedded, which is
        // reported here with the assembly's full name.
        if (stream == null)
            throw new Exception(
                $"Cannot locate resource {resourceName} in assembly {asm.FullName}");

        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, (int)stream.Length);

        return Encoding.UTF8.GetString(bytes);
    }

    public static string ExtractToFile(Assembly asm, string resourceName, string? targetPath = null)
    {
        using Stream stream = asm.GetManifestResourceStream(resourceName);

        if (stream == null)
            throw new Exception(
                $"Cannot locate resource {resourceName} in assembly {asm.FullName}");

        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, (int)stream.Length);

        if (targetPath == null)
        {
            var assemblyFolder = GetExecutingAssemblyFolder();
            var resourceFolder = Path.Combine(assemblyFolder, "Resources");

            if (!Directory.Exists(resourceFolder))
            {
                Directory.CreateDirectory(resourceFolder);
            }

            // The resource name becomes the file name, so "App.Data.config.json" lands at
            // Resources/App.Data.config.json, and WriteAllBytes replaces any existing file there.
            var fullPath = Path.Combine(resourceFolder, resourceName);
            File.WriteAllBytes(fullPath, bytes);
            return fullPath;
        }

        File.WriteAllBytes(targetPath, bytes);
        return targetPath;
    }

    public static string ExtractToFile(string resourceName, string? targetPath = null)
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        return ExtractToFile(asm, resourceName, targetPath);
    }
}
