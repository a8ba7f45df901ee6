/*
 * Prepares the family types used by a support operation and points the support's type-selector
 * parameters at them. ActivateSymbolsIfNeeded activates the parent symbol and the two chosen
 * symbols. ApplyNestedFamilyTypes then writes each chosen symbol into its named selector
 * parameter. Both methods change the document, so they belong inside an open transaction, with
 * activation done before any assignment.
 */
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Converters;
using RevitFamilyInstance = Autodesk.Revit.DB.FamilyInstance;
using RevitFamilySymbol = Autodesk.Revit.DB.FamilySymbol;
using RevitParameter = Autodesk.Revit.DB.Parameter;

namespace ObteRo.Infrastructure.Support;

internal sealed class SupportOperationFamilyApplier
{
    public void ActivateSymbolsIfNeeded(RevitFamilySymbol parentSymbol, RevitFamilySymbol firstSymbol, RevitFamilySymbol secondSymbol)
    {
        ArgumentNullException.ThrowIfNull(parentSymbol);
        ArgumentNullException.ThrowIfNull(firstSymbol);
        ArgumentNullException.ThrowIfNull(secondSymbol);

        // The set stops the same symbol, passed in more than one slot, from being handled twice.
        // Only inactive symbols are activated.
        var activatedElementIds = new HashSet<long>();
        IReadOnlyList<RevitFamilySymbol> symbols =
        [
            parentSymbol,
            firstSymbol,
            secondSymbol
        ];

        for (var index = 0; index < symbols.Count; index++)
        {
            var symbol = symbols[index];
            if (!activatedElementIds.Add(symbol.Id.Value))
            {
                continue;
            }

            if (!symbol.IsActive)
            {
                symbol.Activate();
            }
        }
    }
    public void ApplyNestedFamilyTypes(
        RevitFamilyInstance supportInstance,
        string firstTypeSelectorParameterName,
        string secondTypeSelectorParameterName,
        RevitFamilySymbol firstSymbol,
        RevitFamilySymbol secondSymbol)
    {
        ArgumentNullException.ThrowIfNull(supportInstance);
        ArgumentException.ThrowIfNullOrWhiteSpace(firstTypeSelectorParameterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(secondTypeSelectorParameterName);
        ArgumentNullException.ThrowIfNull(firstSymbol);
        ArgumentNullException.ThrowIfNull(secondSymbol);

        // Existence is checked on the type and then on its family, before any writes. A selector
        // parameter that exists on neither counts as satisfied instead of failing.
        var firstParameterExists = HasTypeSelectorParameter(supportInstance.Symbol, firstTypeSelectorParameterName);
        var secondParameterExists = HasTypeSelectorParameter(supportInstance.Symbol, secondTypeSelectorParameterName);

        // The assignment runs first and is not short-circuited by the existence flag. A missing
        // selector is therefore still tried on the instance, and its failure is simply forgiven.
        var firstTypeApplied = AssignRequiredFamilyTypeParameter(
            supportInstance,
            firstTypeSelectorParameterName,
            firstSymbol) || !firstParameterExists;
        var secondTypeApplied = AssignRequiredFamilyTypeParameter(
            supportInstance,
            secondTypeSelectorParameterName,
            secondSymbol) || !secondParameterExists;

        // The method throws only when a selector exists on the type or family but still does not
        // hold the requested symbol after every attempt.
        if (!firstTypeApplied || !secondTypeApplied)
        {
            throw new InvalidOperationException(
                $"支持材のタイプパラメータ設定に失敗しました。FirstParameter={firstTypeSelectorParameterName},SecondParameter={secondTypeSelectorParameterName}");
        }
    }

    private static bool HasTypeSelectorParameter(RevitFamilySymbol symbol, string parameterName)
    {
        return TryResolveTypeSelectorParameter(symbol, parameterName) is not null;
    }

    private static bool HasMatchingTypeSelectorParameter(
        RevitFamilySymbol parentSymbol,
        string parameterName,
        RevitFamilySymbol targetSymbol)
    {
        var parameter = TryResolveTypeSelectorParameter(parentSymbol, parameterName);
        if (parameter is null || parameter.StorageType != Autodesk.Revit.DB.StorageType.ElementId)
        {
            return false;
        }

        return parameter.AsElementId() == targetSymbol.Id;
    }

    private static bool AssignRequiredFamilyTypeParameter(
        RevitFamilyInstance supportInstance,
        string parameterName,
        RevitFamilySymbol symbol)
    {
        // When the type already holds the target symbol, the method returns before writing
        // anything, so repeated calls leave the document unchanged.
        if (HasMatchingTypeSelectorParameter(supportInstance.Symbol, parameterName, symbol))
        {
            return true;
        }

        // Candidates are tried in a fixed order: the instance parameter, then the type parameter,
        // then the type-or-family fallback. The first success stops the chain. A write to the type
        // parameter affects every instance of that type.
        if (TryAssignFamilyTypeParameter(supportInstance.LookupParameter(parameterName), symbol)
            || TryAssignFamilyTypeParameter(supportInstance.Symbol.LookupParameter(parameterName), symbol)
            || TryAssignFamilyTypeParameter(TryResolveTypeSelectorParameter(supportInstance.Symbol, parameterName), symbol))
        {
            return true;
        }

        // A last check of the type's value catches the case where the target is already stored
        // there even though every direct write attempt reported failure.
        return HasMatchingTypeSelectorParameter(supportInstance.Symbol, parameterName, symbol);
    }

    /// <summary>
    /// Accepts only ElementId parameters. A value that already matches counts as success without a
    /// write, and read-only parameters are never written.
    /// </summary>
    private static bool TryAssignFamilyTypeParameter(RevitParameter? parameter, RevitFamilySymbol symbol)
    {
        if (parameter is null || parameter.StorageType != Autodesk.Revit.DB.StorageType.ElementId)
        {
            return false;
        }

        if (parameter.AsElementId() == symbol.Id)
        {
            return true;
        }

        if (parameter.IsReadOnly)
        {
            return false;
        }

        if (!parameter.Set(symbol.Id))
        {
            return false;
        }

        // The value is read back after Set, so success means the stored id really equals the
        // symbol's id.
        return parameter.AsElementId() == symbol.Id;
    }

    private static RevitParameter? TryResolveTypeSelectorParameter(RevitFamilySymbol symbol, string parameterName)
    {
        // Parameters on the type take priority, and the family's own parameter is used only when
        // the type has none by that name.
        var parameter = symbol.LookupParameter(parameterName) ?? symbol.Family.LookupParameter(parameterName);
        if (parameter is null || parameter.StorageType != Autodesk.Revit.DB.StorageType.ElementId)
        {
            return null;
        }

        return parameter;
    }
}
