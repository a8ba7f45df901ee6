/*
 * Combines several supports into one inside a single transaction. The primary support gets a new
 * horizontal steel length and, for hangers, possibly a new bolt pitch. It is then regenerated and
 * moved to the new center, and every secondary support is deleted. Only the primary is looked up
 * and type-checked before the transaction. An exception at any step before Commit leaves the
 * resize, the move and the deletions all uncommitted.
 */
namespace ObteRo.Infrastructure.Support;

using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using System;
using System.Collections.Generic;

/// <summary>
/// 耐震支持材一体化保存Repository
/// </summary>
public sealed class SeismicSupportCombinationRepository : ISupportCombinationRepository
{
    private readonly Document _document;

    public SeismicSupportCombinationRepository(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    /// <inheritdoc />
    public void CombineSupports(
        ElementIdValueObject primarySupportId,
        SupportOperationTargetTypeEnum operationType,
        LengthValueObject newHorizontalSteelLength,
        LengthValueObject? newBoltPitch,
        PositionValueObject newCenterPosition,
        IReadOnlyList<ElementIdValueObject> secondarySupportIds)
    {
        ArgumentNullException.ThrowIfNull(primarySupportId);
        ArgumentNullException.ThrowIfNull(newHorizontalSteelLength);
        ArgumentNullException.ThrowIfNull(newCenterPosition);
        // The secondary list must not be null but may be empty, in which case only the primary is
        // resized and moved.
        ArgumentNullException.ThrowIfNull(secondarySupportIds);

        ElementId primaryId = RevitTypeConverter.ToElementId(primarySupportId);
        Element element = _document.GetElement(primaryId)
            ?? throw new InvalidOperationException("一体化する基準支持材が見つかりませんでした。");
        if (element is not FamilyInstance primaryInstance)
        {
            throw new InvalidOperationException("一体化する基準支持材がファミリインスタンスではありません。");
        }

        using (Transaction transaction = new Transaction(_document, "支持材を一体化する"))
        {
            transaction.Start();

            // Unlike adjustment, both branches here only write parameters, and a single Regenerate
            // after the switch serves both of them.
            switch (operationType)
            {
                case SupportOperationTargetTypeEnum.HangerSupport:
                    ApplyHangerCombinationLength(primaryInstance, newHorizontalSteelLength, newBoltPitch);
                    break;
                case SupportOperationTargetTypeEnum.SeismicCeilingSupport:
                    SupportParameterMapper.SetSeismicCeilingHorizontalSteelLength(primaryInstance, newHorizontalSteelLength);
                    break;
                default:
                    throw new InvalidOperationException(
                        $"横鋼材長さの更新に対応していない支持材操作種別です。OperationType={operationType}");
            }

            // Regenerating after the parameter writes brings the model up to date before the
            // primary's location point is read for the move.
            _document.Regenerate();

            MoveToNewCenterPosition(primaryInstance, primaryId, newCenterPosition);

            // The secondaries are deleted after the primary has been resized and moved, so the
            // primary is changed before any secondary is removed.
            foreach (ElementIdValueObject secondarySupportId in secondarySupportIds)
            {
                ElementId secondaryId = RevitTypeConverter.ToElementId(secondarySupportId);
                // Each secondary id is converted and deleted without a lookup. Any failure here
                // still rolls back everything done earlier in the transaction.
                _document.Delete(secondaryId);
            }

            transaction.Commit();
        }
    }

    private void MoveToNewCenterPosition(
        FamilyInstance supportInstance,
        ElementId elementId,
        PositionValueObject newCenterPosition)
    {
        LocationPoint locationPoint = supportInstance.Location as LocationPoint;
        if (locationPoint is null)
        {
            throw new InvalidOperationException("支持材の位置情報を取得できませんでした。");
        }

        var currentPoint = locationPoint.Point;
        var targetPoint = RevitTypeConverter.ToXYZ(newCenterPosition);
        var translation = targetPoint - currentPoint;
        ElementTransformUtils.MoveElement(_document, elementId, translation);
    }

    /// <summary>
    /// For hangers, the parameter written depends on whether W2 is writable. If it is writable, the
    /// length is set, and the bolt pitch is set only when one is given. If it is not writable,
    /// newLength is not written and only the bolt pitch is set.
    /// </summary>
    private static void ApplyHangerCombinationLength(
        FamilyInstance supportInstance,
        LengthValueObject newLength,
        LengthValueObject? newBoltPitch)
    {
        if (SupportParameterMapper.IsHangerW2Writable(supportInstance))
        {
            SupportParameterMapper.SetHangerHorizontalSteelLength(supportInstance, newLength);
            if (newBoltPitch is not null)
            {
                SupportParameterMapper.SetHangerBoltPitch(
                    supportInstance,
                    newBoltPitch);
            }
            return;
        }
        // Example: W2 is not writable and newBoltPitch is null, so this throws. Because the call
        // is inside the caller's transaction, nothing is committed.
        SupportParameterMapper.SetHangerBoltPitch(
            supportInstance,
            newBoltPitch ?? throw new InvalidOperationException("吊り支持材の一体化に吊りボルトピッチが必要です。"));
    }
}
