/*
 * Resolves a choice between a short and a long offset candidate by showing each as a preview model
 * group and asking the user to click one of them. Both previews are created inside a transaction
 * that is always rolled back, so the previews never stay in the model. When there is no short
 * candidate, the long one is returned at once with no prompt. The chosen position is returned, or
 * null on cancel.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.Infrastructure.Face;

/// <summary>
/// 経路候補のモデルグループプレビューを表示し、ユーザーがグループをピックして候補を選択する。
/// ピックしたグループのIDで長短候補を判定する。
/// </summary>
public class RoutePreviewSelector : ObteRo.Domain.Routing.IRoutePreviewSelector
{
    private readonly Autodesk.Revit.UI.UIDocument _uiDocument;
    /// <summary>
    /// Invoked once per candidate while the preview transaction is open. It must place a preview at
    /// the given point and report the preview's group id.
    /// </summary>
    private readonly CreatePreviewDelegate _createPreview;

    public RoutePreviewSelector(Autodesk.Revit.UI.UIDocument uiDocument, CreatePreviewDelegate createPreview)
    {
        ArgumentNullException.ThrowIfNull(uiDocument);
        ArgumentNullException.ThrowIfNull(createPreview);

        _uiDocument = uiDocument;
        _createPreview = createPreview;
    }

    /// <inheritdoc />
    public ObteRo.Domain.Instance.PositionValueObject? SelectFromPreview(
        ObteRo.Domain.Instance.PositionValueObject startPoint,
        ObteRo.Domain.Routing.OffsetCandidatesValueObject candidates)
    {
        ArgumentNullException.ThrowIfNull(startPoint);
        ArgumentNullException.ThrowIfNull(candidates);

        // With only one candidate there is nothing to choose, so no transaction is opened.
        if (candidates.ShortCandidate is null)
        {
            return candidates.LongCandidate;
        }

        var document = _uiDocument.Document;
        var shortXyz = ObteRo.Infrastructure.Geometry.GeometryConverter.ToXYZ(candidates.ShortCandidate);
        var longXyz = ObteRo.Infrastructure.Geometry.GeometryConverter.ToXYZ(candidates.LongCandidate);

        using var transaction = new Transaction(document, "Preview");

        try
        {
            transaction.Start();

            // プレビューを配置し、グループIDを受け取る
            var shortResult = _createPreview(shortXyz);
            // Both previews are created before the pick, because the selection filter needs both
            // group ids.
            var longResult = _createPreview(longXyz);

            // プレビューグループ化しているため確定方法としてはグループをピックする
            var pickedUp = TryPickGroup(
                shortResult.GroupId,
                longResult.GroupId,
                "確定したい側（短/長）のグループまたはその部材をクリックしてください。（ESCで中止）");

            // The rollback removes both preview groups before the result is used. After that, the
            // ids are only compared as values.
            transaction.RollBack();

            if (pickedUp is null)
            {
                return null;
            }

            // The filter allows only the two preview groups, so any pick that is not the long
            // group resolves to the short candidate.
            return pickedUp.Value.groupId == longResult.GroupId
                ? candidates.LongCandidate
                : candidates.ShortCandidate;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            // The status check avoids a second rollback when the transaction was already rolled
            // back above, or when it never started.
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }

            return null;
        }
        catch (Exception)
        {
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }

            // Any other failure still removes the previews before the exception is rethrown
            // unchanged.
            throw;
        }
    }

    /// <summary>
    /// モデルグループ要素をピックし、グループIDとピック点を返す。
    /// どちらのグループでもない要素のピックは拒否し、グループをピックした時のみ返す
    /// </summary>
    private (ElementId groupId, XYZ position)? TryPickGroup(
        ElementId shortGroupId,
        ElementId longGroupId,
        string prompt)
    {
        var document = _uiDocument.Document;

        try
        {
            var filter = new GroupSelectionFilter(shortGroupId, longGroupId);
            // ObjectType.Element makes the pick return whole elements, so the group itself is
            // returned rather than one of its members.
            var reference = _uiDocument.Selection.PickObject(
                ObjectType.Element,
                filter,
                prompt);

            if (reference is null)
            {
                return null;
            }

            var element = document.GetElement(reference);
            if (element is not Group group)
            {
                return null;
            }

            // ピック点を取得する（GlobalPointが無い場合はOrigin）
            var pickedPoint = reference.GlobalPoint ?? XYZ.Zero;
            return (group.Id, pickedPoint);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// どちらかのプレビューグループのみをピックできるフィルター
    /// </summary>
    private class GroupSelectionFilter : ISelectionFilter
    {
        private readonly ElementId _shortGroupId;
        private readonly ElementId _longGroupId;

        public GroupSelectionFilter(ElementId shortGroupId, ElementId longGroupId)
        {
            _shortGroupId = shortGroupId;
            _longGroupId = longGroupId;
        }

        public bool AllowElement(Element element)
        {
            if (element is not Group group)
            {
                // 部材ピックは拒否して確定をグループに限定する
                return false;
            }

            return group.Id == _shortGroupId || group.Id == _longGroupId;
        }

        public bool AllowReference(Autodesk.Revit.DB.Reference reference, XYZ position)
        {
            // Every reference is accepted, so AllowElement alone decides what can be picked.
            return true;
        }
    }
}
