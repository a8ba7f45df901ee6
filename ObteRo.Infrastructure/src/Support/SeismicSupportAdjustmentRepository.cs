/*
 * Writes a picked support's new horizontal steel length and center position back into the Revit
 * document. The single public method looks up the element and checks that it is a family instance
 * before any transaction starts. Inside one transaction it writes the length parameter that
 * matches the operation type, regenerates, and then moves the instance so that its location point
 * lands on the new center. If anything throws before Commit, the disposed transaction is left
 * uncommitted, so the length change and the move are never applied separately.
 */
namespace ObteRo.Infrastructure.Support;

using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using System;

/// <summary>
/// 耐震支持材調整保存Repository
/// </summary>
public sealed class SeismicSupportAdjustmentRepository : ISupportAdjustmentRepository
{
    private readonly Document _document;

    public SeismicSupportAdjustmentRepository(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    /// <inheritdoc />
    public void SetHorizontalSteelLengthAndPosition(
        ElementIdValueObject supportId,
        SupportOperationTargetTypeEnum operationType,
        LengthValueObject newLength,
        PositionValueObject newCenterPosition)
    {
        ArgumentNullException.ThrowIfNull(supportId);
        ArgumentNullException.ThrowIfNull(newLength);
        ArgumentNullException.ThrowIfNull(newCenterPosition);

        ElementId elementId = RevitTypeConverter.ToElementId(supportId);
        // The lookup and the type check happen before the transaction opens, so a missing or wrong
        // element throws without starting a transaction.
        Element element = _document.GetElement(elementId)
            ?? throw new InvalidOperationException("横鋼材長さを更新する支持材が見つかりませんでした。");
        if (element is not FamilyInstance supportInstance)
        {
            throw new InvalidOperationException("横鋼材長さを更新する要素が支持材ファミリインスタンスではありません。");
        }

        using (Transaction transaction = new Transaction(_document, "支持範囲を調整する"))
        {
            transaction.Start();

            switch (operationType)
            {
                case SupportOperationTargetTypeEnum.HangerSupport:
                    // For hangers the length is written through the automatic setter, and the
                    // helper regenerates on its own, as the seismic ceiling branch does inline.
                    ApplyHangerAdjustmentLength(supportInstance, newLength);
                    break;
                case SupportOperationTargetTypeEnum.SeismicCeilingSupport:
                    SupportParameterMapper.SetSeismicCeilingHorizontalSteelLength(supportInstance, newLength);
                    // Regenerating here brings the model up to date with the new length before the
                    // move reads the instance's location point.
                    _document.Regenerate();
                    break;
                default:
                    // Any other operation type, including Unknown, throws inside the transaction,
                    // so nothing is committed.
                    throw new InvalidOperationException(
                        $"横鋼材長さの更新に対応していない支持材操作種別です。OperationType={operationType}");
            }

            // The move runs after the length change, inside the same transaction, so both are
            // committed together.
            MoveToNewCenterPosition(supportInstance, elementId, newCenterPosition);
            transaction.Commit();
        }
    }

    private void MoveToNewCenterPosition(
        FamilyInstance supportInstance,
        ElementId elementId,
        PositionValueObject newCenterPosition)
    {
        LocationPoint locationPoint = supportInstance.Location as LocationPoint;
        // Supports that are not point-based have no LocationPoint and cannot be moved by this
        // code.
        if (locationPoint is null)
        {
            throw new InvalidOperationException("支持材の位置情報を取得できませんでした。");
        }

        var currentPoint = locationPoint.Point;
        var targetPoint = RevitTypeConverter.ToXYZ(newCenterPosition);
        // The move is relative. For example, a current point of (1,2,0) and a target of (4,2,0)
        // give a translation of (3,0,0).
        var translation = targetPoint - currentPoint;
        ElementTransformUtils.MoveElement(_document, elementId, translation);
    }

    private void ApplyHangerAdjustmentLength(FamilyInstance supportInstance, LengthValueObject newLength)
    {
        SupportParameterMapper.SetHangerHorizontalSteelLengthAuto(supportInstance, newLength);
        _document.Regenerate();
    }
}
