/*
 * Resolves the parent FamilySymbol for a support operation from a shape code and two type-selector
 * parameter names whose ElementId values point at child types. It first finds a base symbol whose
 * type name, family name or shape-code parameter text equals the code, preferring the generic
 * model category and symbols that carry both selector parameters. If none is found, families are
 * loaded through the resolver and the search runs once more. Within the base symbol's family, it
 * then picks the type whose two selector parameters reference firstSymbol and secondSymbol. A base
 * symbol without selector parameters is returned as is; failing to find a base symbol or a
 * matching configured type throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Family;

namespace ObteRo.Infrastructure.Support
{
    /// <summary>
    /// Holds no cache; every call collects symbols from the document again, so families loaded
    /// between calls are seen.
    /// </summary>
    internal sealed class SupportParentFamilyRepository
    {
        private readonly Autodesk.Revit.DB.Document _document;
        private readonly RevitFamilySymbolResolver _familySymbolResolver;

        public SupportParentFamilyRepository(
            Autodesk.Revit.DB.Document document,
            RevitFamilySymbolResolver familySymbolResolver)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(familySymbolResolver);

            _document = document;
            _familySymbolResolver = familySymbolResolver;
        }

        /// <summary>
        /// operationType only appears in the exception message; the search itself depends only on
        /// the shape code and the selector names.
        /// </summary>
        public Autodesk.Revit.DB.FamilySymbol Get(
            string shapeCode,
            SupportOperationTargetTypeEnum operationType,
            string firstTypeSelectorParameterName,
            string secondTypeSelectorParameterName,
            Autodesk.Revit.DB.FamilySymbol firstSymbol,
            Autodesk.Revit.DB.FamilySymbol secondSymbol)
        {
            Autodesk.Revit.DB.FamilySymbol? baseParentSymbol = FindBaseParentSymbol(
                shapeCode,
                firstTypeSelectorParameterName,
                secondTypeSelectorParameterName);
            if (baseParentSymbol == null)
            {
                // The search is retried once after loading families from the default directories;
                // a second miss falls through to the exception below.
                _familySymbolResolver.LoadFamiliesFromDefaultDirectories();
                baseParentSymbol = FindBaseParentSymbol(
                    shapeCode,
                    firstTypeSelectorParameterName,
                    secondTypeSelectorParameterName);
            }

            if (baseParentSymbol == null)
            {
                throw new InvalidOperationException(
                    "支持材操作に必要な親ファミリを取得できませんでした。" +
                    $"ShapeCode={shapeCode},Type={operationType}");
            }

            return FindByTypeParameters(
                baseParentSymbol,
                firstTypeSelectorParameterName,
                secondTypeSelectorParameterName,
                firstSymbol,
                secondSymbol);
        }

        /// <summary>
        /// Runs two passes. A generic-model match wins even if it lacks the selector parameters,
        /// ahead of a symbol in another category that has them.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol? FindBaseParentSymbol(
            string shapeCode,
            string firstTypeSelectorParameterName,
            string secondTypeSelectorParameterName)
        {
            Autodesk.Revit.DB.FamilySymbol? genericModelMatch = FindMatchingParentSymbol(
                shapeCode,
                firstTypeSelectorParameterName,
                secondTypeSelectorParameterName,
                onlyGenericModel: true);
            if (genericModelMatch != null)
            {
                return genericModelMatch;
            }

            return FindMatchingParentSymbol(
                shapeCode,
                firstTypeSelectorParameterName,
                secondTypeSelectorParameterName,
                onlyGenericModel: false);
        }

        /// <summary>
        /// Sorting by family name and then type name, case-insensitively, makes the pick
        /// deterministic. For example, families "beta" and "Alpha" both matching gives the "Alpha"
        /// type. Among shape-code matches, the first one carrying both selector parameters is
        /// preferred; otherwise the first shape-code match is returned.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol? FindMatchingParentSymbol(
            string shapeCode,
            string firstTypeSelectorParameterName,
            string secondTypeSelectorParameterName,
            bool onlyGenericModel)
        {
            IEnumerable<Autodesk.Revit.DB.FamilySymbol> candidates = new Autodesk.Revit.DB.FilteredElementCollector(_document)
                .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                .Cast<Autodesk.Revit.DB.FamilySymbol>();

            if (onlyGenericModel)
            {
                // A symbol whose Category is null compares as null and is excluded from this pass.
                candidates = candidates.Where(symbol => symbol.Category?.Id.Value == (long)Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel);
            }

            List<Autodesk.Revit.DB.FamilySymbol> shapeCodeMatches = candidates
                .Where(symbol => IsShapeCodeExactlyMatched(symbol, shapeCode))
                .OrderBy(symbol => symbol.Family.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(symbol => symbol.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (shapeCodeMatches.Count == 0)
            {
                return null;
            }

            List<Autodesk.Revit.DB.FamilySymbol> selectorMatches = shapeCodeMatches
                .Where(symbol => HasRequiredTypeSelectorParameters(
                    symbol,
                    firstTypeSelectorParameterName,
                    secondTypeSelectorParameterName))
                .ToList();

            if (selectorMatches.Count > 0)
            {
                return selectorMatches[0];
            }

            return shapeCodeMatches[0];
        }

        /// <summary>
        /// If the base symbol lacks either selector parameter, it is returned without checking
        /// firstSymbol or secondSymbol.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol FindByTypeParameters(
            Autodesk.Revit.DB.FamilySymbol baseParentSymbol,
            string firstTypeSelectorParameterName,
            string secondTypeSelectorParameterName,
            Autodesk.Revit.DB.FamilySymbol firstSymbol,
            Autodesk.Revit.DB.FamilySymbol secondSymbol)
        {
            if (!HasRequiredTypeSelectorParameters(
                baseParentSymbol,
                firstTypeSelectorParameterName,
                secondTypeSelectorParameterName))
            {
                return baseParentSymbol;
            }

            Autodesk.Revit.DB.FamilySymbol? selected = FindConfiguredParentSymbol(
                baseParentSymbol.Family,
                firstTypeSelectorParameterName,
                secondTypeSelectorParameterName,
                firstSymbol,
                secondSymbol);

            if (selected != null)
            {
                return selected;
            }

            throw new InvalidOperationException(
                "親ファミリに一致するタイプが存在しません。" +
                "Family=" + baseParentSymbol.Family.Name +
                ",FirstParameter=" + firstTypeSelectorParameterName +
                ",SecondParameter=" + secondTypeSelectorParameterName +
                ",FirstType=" + firstSymbol.Name +
                ",SecondType=" + secondSymbol.Name);
        }

        /// <summary>
        /// Scans the family's types in the order GetFamilySymbolIds returns them, skips ids that do
        /// not resolve to a FamilySymbol, and returns the first type whose two selectors reference
        /// the two targets.
        /// </summary>
        private Autodesk.Revit.DB.FamilySymbol? FindConfiguredParentSymbol(
            Autodesk.Revit.DB.Family parentFamily,
            string firstTypeSelectorParameterName,
            string secondTypeSelectorParameterName,
            Autodesk.Revit.DB.FamilySymbol firstSymbol,
            Autodesk.Revit.DB.FamilySymbol secondSymbol)
        {
            foreach (Autodesk.Revit.DB.ElementId symbolId in parentFamily.GetFamilySymbolIds())
            {
                if (_document.GetElement(symbolId) is not Autodesk.Revit.DB.FamilySymbol parentSymbol)
                {
                    continue;
                }

                bool firstMatches = HasMatchingTypeSelectorParameter(
                    parentSymbol,
                    firstTypeSelectorParameterName,
                    firstSymbol);
                bool secondMatches = HasMatchingTypeSelectorParameter(
                    parentSymbol,
                    secondTypeSelectorParameterName,
                    secondSymbol);

                if (firstMatches && secondMatches)
                {
                    return parentSymbol;
                }
            }

            return null;
        }

        /// <summary>
        /// A match means the selector's stored ElementId equals the target type's Id; a missing or
        /// non-ElementId parameter never matches.
        /// </summary>
        private static bool HasMatchingTypeSelectorParameter(
            Autodesk.Revit.DB.FamilySymbol parentSymbol,
            string parameterName,
            Autodesk.Revit.DB.FamilySymbol targetSymbol)
        {
            Autodesk.Revit.DB.Parameter? parameter = TryGetTypeSelectorParameter(parentSymbol, parameterName);
            if (parameter == null || parameter.StorageType != Autodesk.Revit.DB.StorageType.ElementId)
            {
                return false;
            }

            return parameter.AsElementId() == targetSymbol.Id;
        }

        /// <summary>
        /// Both selector parameters must resolve to ElementId storage; a missing or differently
        /// typed parameter makes the symbol count as unconfigured.
        /// </summary>
        private static bool HasRequiredTypeSelectorParameters(
            Autodesk.Revit.DB.FamilySymbol parentSymbol,
            string firstTypeSelectorParameterName,
            string secondTypeSelectorParameterName)
        {
            Autodesk.Revit.DB.Parameter? first = TryGetTypeSelectorParameter(parentSymbol, firstTypeSelectorParameterName);
            if (first == null || first.StorageType != Autodesk.Revit.DB.StorageType.ElementId)
            {
                return false;
            }

            Autodesk.Revit.DB.Parameter? second = TryGetTypeSelectorParameter(parentSymbol, secondTypeSelectorParameterName);
            if (second == null || second.StorageType != Autodesk.Revit.DB.StorageType.ElementId)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The type parameter is tried first, then the family's own parameter of the same name; a
        /// parameter whose storage is not ElementId is treated as absent.
        /// </summary>
        private static Autodesk.Revit.DB.Parameter? TryGetTypeSelectorParameter(
            Autodesk.Revit.DB.FamilySymbol symbol,
            string parameterName)
        {
            Autodesk.Revit.DB.Parameter? parameter =
                symbol.LookupParameter(parameterName) ??
                symbol.Family.LookupParameter(parameterName);

            if (parameter == null || parameter.StorageType != Autodesk.Revit.DB.StorageType.ElementId)
            {
                return null;
            }

            return parameter;
        }

        /// <summary>
        /// Requires whole-string equality ignoring case, so a code contained inside a longer name
        /// does not match.
        /// </summary>
        private static bool IsShapeCodeExactlyMatched(
            Autodesk.Revit.DB.FamilySymbol symbol,
            string shapeCode)
        {
            foreach (string candidate in GetShapeCodeCandidates(symbol))
            {
                if (string.Equals(candidate, shapeCode, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The candidates are the type name, the family name and the shape-code parameter text on
        /// the type and on the family; the case-insensitive set removes duplicates.
        /// </summary>
        private static IReadOnlyCollection<string> GetShapeCodeCandidates(
            Autodesk.Revit.DB.FamilySymbol symbol)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                symbol.Name,
                symbol.Family.Name
            };

            AddShapeCodeParameterTextCandidates(symbol, result);
            AddShapeCodeParameterTextCandidates(symbol.Family, result);

            return result;
        }

        private static void AddShapeCodeParameterTextCandidates(
            Autodesk.Revit.DB.Element element,
            ISet<string> result)
        {
            AddParameterTextCandidates(SupportParameterMapper.FindShapeCodeParameter(element), result);
        }

        /// <summary>
        /// Adds the trimmed AsString and AsValueString texts, skipping blank ones. For an integer
        /// parameter it also adds the raw number in invariant digits, so a code stored as integer 5
        /// matches "5" whatever the display format.
        /// </summary>
        private static void AddParameterTextCandidates(
            Autodesk.Revit.DB.Parameter? parameter,
            ISet<string> result)
        {
            if (parameter == null)
            {
                return;
            }

            string? asString = parameter.AsString();
            if (!string.IsNullOrWhiteSpace(asString))
            {
                result.Add(asString.Trim());
            }

            string? valueString = parameter.AsValueString();
            if (!string.IsNullOrWhiteSpace(valueString))
            {
                result.Add(valueString.Trim());
            }

            if (parameter.StorageType == Autodesk.Revit.DB.StorageType.Integer)
            {
                result.Add(parameter.AsInteger().ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
