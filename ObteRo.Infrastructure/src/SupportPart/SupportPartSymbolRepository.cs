/*
 * Uses a support selection's operation type to pick the horizontal unit and hanger family names
 * and to resolve the two part symbols that go with them. Steel sizes are resolved through
 * SteelFamilySymbolRepository and bolt sizes through BoltFamilySymbolRepository. A size that the
 * operation needs but that is missing from the selection raises an error. Operation types other
 * than Hanger and SeismicCeiling, including None, are rejected.
 */
using ObteRo.Domain.Support;
using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.SupportPart;

/// <summary>
/// 支持材部材シンボルを操作種別から解決するリポジトリ
/// </summary>
internal sealed class SupportPartSymbolRepository
{
    private readonly SteelFamilySymbolRepository _steelFamilySymbolRepository;
    private readonly BoltFamilySymbolRepository _boltFamilySymbolRepository;

    public SupportPartSymbolRepository(
        SteelFamilySymbolRepository steelFamilySymbolRepository,
        BoltFamilySymbolRepository boltFamilySymbolRepository)
    {
        ArgumentNullException.ThrowIfNull(steelFamilySymbolRepository);
        ArgumentNullException.ThrowIfNull(boltFamilySymbolRepository);

        _steelFamilySymbolRepository = steelFamilySymbolRepository;
        _boltFamilySymbolRepository = boltFamilySymbolRepository;
    }

    /// <summary>
    /// The operation type fixes both family names and which sizes are needed: hanger supports need
    /// a horizontal steel and a hanging bolt, seismic ceiling supports need horizontal and vertical
    /// steel.
    /// </summary>
    public (string HorizontalUnitFamilyName, string HangerFamilyName, FamilySymbol HorizontalSteelSymbol, FamilySymbol HangerPartSymbol) Get(
        SupportStructureSelectionValueObject selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        switch (selection.SupportShape.OperationType)
        {
            case SupportOperationTargetTypeEnum.Hanger:
                // Tuple elements are evaluated left to right, so the horizontal steel is resolved
                // before the bolt, and a failure there stops the bolt lookup. In this case the
                // fourth element is a bolt symbol; in the seismic case it is a steel symbol.
                return (
                    "Support_Htype",
                    "Support_Btype",
                    GetRequiredSteelSymbol(selection.HorizontalSteelSize, "横鋼材"),
                    GetRequiredBoltSymbol(selection.HangingBoltSize, "吊りボルト"));
            case SupportOperationTargetTypeEnum.SeismicCeiling:
                return (
                    "Support_Htype",
                    "Support_Vtype",
                    GetRequiredSteelSymbol(selection.HorizontalSteelSize, "横鋼材"),
                    GetRequiredSteelSymbol(selection.VerticalSteelSize, "縦鋼材"));
            // This branch is reached by None, which the definition loader assigns to unrecognised
            // operation text.
            default:
                throw new InvalidOperationException(
                    $"未対応の支持材操作種別です Type={selection.SupportShape.OperationType}");
        }
    }

    private FamilySymbol GetRequiredSteelSymbol(
        ObteRo.Domain.SupportPart.SteelSizeValueObject? steelSize,
        string fieldLabel)
    {
        // The null check is made here so that an absent selection reports a missing value, while
        // an unknown size is reported as unsupported by the steel repository.
        if (steelSize == null)
        {
            throw new InvalidOperationException($"支持材操作に必要な選択値が不足しています。Label={fieldLabel}");
        }

        return _steelFamilySymbolRepository.Get(steelSize, fieldLabel);
    }

    private FamilySymbol GetRequiredBoltSymbol(
        ObteRo.Domain.SupportPart.BoltSizeValueObject? boltSize,
        string fieldLabel)
    {
        // Same rule as for steel: a missing bolt size fails here before the bolt repository's
        // supported-size check runs.
        if (boltSize == null)
        {
            throw new InvalidOperationException($"支持材操作に必要な選択値が不足しています。Label={fieldLabel}");
        }

        return _boltFamilySymbolRepository.Get(boltSize, fieldLabel);
    }
}
