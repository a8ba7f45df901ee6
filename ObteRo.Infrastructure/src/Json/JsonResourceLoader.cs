/*
 * Finds and reads embedded text resources, searched by exact name across the assemblies loaded in
 * the current app domain. A caller resolves the assembly that carries a resource name and then
 * reads that resource as a string.
 */
using System;
using System.IO;
using System.Reflection;

namespace ObteRo.Infrastructure.Json;

internal static class JsonResourceLoader
{
    public static string LoadFromEmbeddedResource(Assembly resourceAssembly, string resourceName)
    {
        ArgumentNullException.ThrowIfNull(resourceAssembly);

        // The null check above sits outside this try, so it stays an ArgumentNullException; a
        // missing resource or a read failure is rewrapped as InvalidOperationException with the
        // cause kept as inner exception.
        try
        {
            using var stream = resourceAssembly.GetManifestResourceStream(resourceName)
                               ?? throw new FileNotFoundException($"埋め込みリソースが見つかりません: {resourceName}");
            using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"JSONの読み込みエラー: {ex.Message}", ex);
        }
    }

    public static Assembly ResolveResourceAssembly(string resourceName)
    {
        // The fallback is the assembly holding this loader, and loading fails later if that
        // assembly lacks the resource too.
        return FindResourceAssembly(resourceName) ?? Assembly.GetExecutingAssembly();
    }

    public static Assembly? FindResourceAssembly(string resourceName)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            string[] resourceNames;
            try
            {
                resourceNames = assembly.GetManifestResourceNames();
            }
            catch (NotSupportedException)
            {
                // Dynamic assemblies throw NotSupportedException here and are skipped.
                continue;
            }

            foreach (var name in resourceNames)
            {
                if (string.Equals(name, resourceName, StringComparison.Ordinal))
                    return assembly;
            }
        }

        return null;
    }
}
