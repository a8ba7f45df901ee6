/*
 * Finds a family type in the document by family name and type name, loading .rfa files when the
 * type is missing. ResolveOrLoad tries the loaded types first, then loads the single file named
 * after the family, then loads every .rfa file from the candidate Data/Families folders once, and
 * finally tries again. If the type is still missing, it throws. Names are trimmed and compared
 * without regard to case. The _hasLoadedDefaultDirectories flag limits the bulk load to once per
 * resolver instance. Loading changes the document, so these calls need an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.Family;

/// <summary>
/// Revit上のファミリ読込・検索・シンボル解決を担当する。
/// </summary>
public sealed class RevitFamilySymbolResolver
{
    /// <summary>
    /// These two names are joined as Data/Families under each candidate base folder.
    /// </summary>
    private const string FamilyRootDirectory = "Data";
    private const string FamilySubDirectory = "Families";

    private readonly Document _document;
    /// <summary>
    /// Set only after the bulk pass finishes. If a load throws partway through, the flag stays
    /// false and the next call repeats the whole pass.
    /// </summary>
    private bool _hasLoadedDefaultDirectories;

    public RevitFamilySymbolResolver(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    public FamilySymbol ResolveOrLoad(string familyName, string symbolName)
    {
        if (string.IsNullOrWhiteSpace(familyName))
        {
            throw new ArgumentException("ファミリ名が指定されていません。", nameof(familyName));
        }

        if (string.IsNullOrWhiteSpace(symbolName))
        {
            throw new ArgumentException("タイプ名が指定されていません。", nameof(symbolName));
        }

        // Trimming means that, for example, " Pipe " and "Pipe" name the same family.
        var normalizedFamilyName = familyName.Trim();
        var normalizedSymbolName = symbolName.Trim();

        var loadedSymbol = TryFindLoadedFamilySymbol(
            normalizedFamilyName,
            normalizedSymbolName);
        if (loadedSymbol is not null)
        {
            return loadedSymbol;
        }

        // This step can load only a file whose name is exactly the family name plus .rfa.
        var resolvedSymbol = TryResolveFromLoadedOrLoadFamily(
            normalizedFamilyName,
            normalizedSymbolName);
        if (resolvedSymbol is not null)
        {
            return resolvedSymbol;
        }

        // The bulk load runs only as a last resort. On later calls, once the flag is set, it
        // returns at once and the retry below sees only what is already loaded.
        LoadFamiliesFromDefaultDirectories();

        resolvedSymbol = TryResolveFromLoadedOrLoadFamily(
            normalizedFamilyName,
            normalizedSymbolName);
        if (resolvedSymbol is not null)
        {
            return resolvedSymbol;
        }

        throw new InvalidOperationException(
            $"ファミリタイプを取得できませんでした。Family={normalizedFamilyName}, Type={normalizedSymbolName}");
    }

    public void LoadFamiliesFromDefaultDirectories()
    {
        if (_hasLoadedDefaultDirectories)
        {
            return;
        }

        var familyDirectories = ResolveFamilyDirectoryCandidates();
        foreach (var familyDirectory in familyDirectories)
        {
            if (!Directory.Exists(familyDirectory))
            {
                continue;
            }

            // EnumerateFiles searches only the folder itself, so .rfa files in subfolders are
            // never loaded.
            var familyFiles = Directory.EnumerateFiles(familyDirectory, "*.rfa");
            foreach (var familyFilePath in familyFiles)
            {
                var familyName = Path.GetFileNameWithoutExtension(familyFilePath);
                if (string.IsNullOrWhiteSpace(familyName))
                {
                    continue;
                }

                // A family whose name matches the file name is already in the document, so it is
                // not loaded again.
                var loadedFamily = TryFindLoadedFamily(familyName);
                if (loadedFamily is not null)
                {
                    continue;
                }

                // The result of LoadFamily is not checked, so one failed file does not stop the
                // remaining loads.
                _document.LoadFamily(familyFilePath, out _);
            }
        }

        _hasLoadedDefaultDirectories = true;
    }

    private FamilySymbol? TryResolveFromLoadedOrLoadFamily(
        string familyName,
        string symbolName)
    {
        var loadedSymbol = TryFindLoadedFamilySymbol(familyName, symbolName);
        if (loadedSymbol is not null)
        {
            return loadedSymbol;
        }

        var family = TryFindOrLoadFamily(familyName);
        if (family is null)
        {
            return null;
        }

        return TryResolveFamilySymbol(family, symbolName);
    }

    private FamilySymbol? TryResolveFamilySymbol(Autodesk.Revit.DB.Family family, string symbolName)
    {
        ArgumentNullException.ThrowIfNull(family);

        // The symbol ids are turned into elements, and the first type whose name matches the
        // requested name, ignoring case, is returned.
        return family.GetFamilySymbolIds()
            .Select(symbolId => _document.GetElement(symbolId))
            .OfType<FamilySymbol>()
            .FirstOrDefault(candidate =>
                string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase));
    }

    private Autodesk.Revit.DB.Family? TryFindOrLoadFamily(string familyName)
    {
        var existingFamily = TryFindLoadedFamily(familyName);
        if (existingFamily is not null)
        {
            return existingFamily;
        }

        var familyFilePath = TryResolveFamilyFilePath(familyName);
        if (string.IsNullOrWhiteSpace(familyFilePath))
        {
            return null;
        }

        // When LoadFamily reports false, the family is looked up by name rather than treated as
        // missing.
        if (!_document.LoadFamily(familyFilePath, out var loadedFamily))
        {
            return TryFindLoadedFamily(familyName);
        }

        // A null out value also falls back to the lookup by name.
        return loadedFamily ?? TryFindLoadedFamily(familyName);
    }

    private static string? TryResolveFamilyFilePath(string familyName)
    {
        var familyDirectories = ResolveFamilyDirectoryCandidates();
        foreach (var familyDirectory in familyDirectories)
        {
            // The file is found only if it is named after the family. The first candidate folder
            // that holds it wins.
            var candidatePath = Path.Combine(familyDirectory, $"{familyName}.rfa");
            if (File.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        return null;
    }

    /// <summary>
    /// Candidates are the current directory (directly and under src/ObteRo), then the base
    /// directory, then the assembly directory. For the last two, the folder itself and up to three
    /// parent levels are tried. Only folders that exist are kept, and duplicates are dropped
    /// without regard to case.
    /// </summary>
    private static IReadOnlyList<string> ResolveFamilyDirectoryCandidates()
    {
        // The list is rebuilt on every call and never cached, so folders that appear later are
        // still found.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddFamilyDirectoryCandidate(
            candidates,
            Directory.GetCurrentDirectory(),
            FamilyRootDirectory,
            FamilySubDirectory);
        AddFamilyDirectoryCandidate(
            candidates,
            Directory.GetCurrentDirectory(),
            "src",
            "ObteRo",
            FamilyRootDirectory,
            FamilySubDirectory);
        AddFamilyDirectoryCandidate(
            candidates,
            AppContext.BaseDirectory,
            FamilyRootDirectory,
            FamilySubDirectory);
        AddFamilyDirectoryCandidate(
            candidates,
            AppContext.BaseDirectory,
            "..",
            FamilyRootDirectory,
            FamilySubDirectory);
        AddFamilyDirectoryCandidate(
            candidates,
            AppContext.BaseDirectory,
            "..",
            "..",
            FamilyRootDirectory,
            FamilySubDirectory);
        AddFamilyDirectoryCandidate(
            candidates,
            AppContext.BaseDirectory,
            "..",
            "..",
            "..",
            FamilyRootDirectory,
            FamilySubDirectory);

        // The assembly location can be empty, which leaves no directory, so the assembly-based
        // candidates are added only when a directory exists.
        var assemblyDirectory = Path.GetDirectoryName(typeof(RevitFamilySymbolResolver).Assembly.Location);
        if (!string.IsNullOrWhiteSpace(assemblyDirectory))
        {
            AddFamilyDirectoryCandidate(
                candidates,
                assemblyDirectory,
                FamilyRootDirectory,
                FamilySubDirectory);
            AddFamilyDirectoryCandidate(
                candidates,
                assemblyDirectory,
                "..",
                FamilyRootDirectory,
                FamilySubDirectory);
            AddFamilyDirectoryCandidate(
                candidates,
                assemblyDirectory,
                "..",
                "..",
                FamilyRootDirectory,
                FamilySubDirectory);
            AddFamilyDirectoryCandidate(
                candidates,
                assemblyDirectory,
                "..",
                "..",
                "..",
                FamilyRootDirectory,
                FamilySubDirectory);
        }

        return candidates.ToArray();
    }

    /// <summary>
    /// Example: the base folder bin with the segments "..", Data and Families combines to
    /// bin/../Data/Families, which GetFullPath turns into the sibling folder Data/Families.
    /// </summary>
    private static void AddFamilyDirectoryCandidate(
        ISet<string> candidates,
        string basePath,
        params string[] relativeSegments)
    {
        if (string.IsNullOrWhiteSpace(basePath))
        {
            return;
        }

        var combinedPath = basePath;
        for (var index = 0; index < relativeSegments.Length; index++)
        {
            combinedPath = Path.Combine(combinedPath, relativeSegments[index]);
        }

        // GetFullPath collapses ".." segments, so the same folder reached by different routes
        // becomes a single entry in the set.
        var normalizedPath = Path.GetFullPath(combinedPath);
        if (Directory.Exists(normalizedPath))
        {
            candidates.Add(normalizedPath);
        }
    }

    private Autodesk.Revit.DB.Family? TryFindLoadedFamily(string familyName)
    {
        // Scans every family in the document and returns the first whose name matches, ignoring
        // case.
        return new FilteredElementCollector(_document)
            .OfClass(typeof(Autodesk.Revit.DB.Family))
            .Cast<Autodesk.Revit.DB.Family>()
            .FirstOrDefault(candidate =>
                string.Equals(candidate.Name, familyName, StringComparison.OrdinalIgnoreCase));
    }

    private FamilySymbol? TryFindLoadedFamilySymbol(string familyName, string symbolName)
    {
        // A type matches only when both its family name and its own name match, ignoring case, so
        // a type with the same name in another family is not taken.
        return new FilteredElementCollector(_document)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .FirstOrDefault(candidate =>
                string.Equals(candidate.Family.Name, familyName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Name, symbolName, StringComparison.OrdinalIgnoreCase));
    }
}
