/*
 * Runs a repeated support adjustment: the span system of the selected busduct is read once up
 * front, and its component bounding boxes are kept for the whole loop. Each pass asks the selector
 * for a support context, then for a target component box. It computes a new horizontal steel
 * length and center from them and writes both through the adjustment repository. A rejected pick
 * or a target off the steel direction reports a message and starts a new pass. Cancellation, or a
 * null from either pick, ends the loop.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

/// <summary>
/// 耐震支持部材の横方向部材調整操作に対応するアプリケーションサービス
/// 対象支持部材を決定し、横方向部材要素の長さ・中心座標を更新します。
/// アプリケーションサービス内でループ制御を行い、キャンセルまで同一コマンドを継続します。
/// </summary>
public sealed class SeismicSupportAdjustmentApplicationService
{
    /// <summary>
    /// The three collaborators are required; the constructor rejects null for each, so later calls
    /// need no null checks.
    /// </summary>
    private readonly ISupportOperationSelector _selector;
    private readonly ISupportAdjustmentRepository _repository;
    private readonly ISupportSpanSystemRepository _spanSystemRepository;

    public SeismicSupportAdjustmentApplicationService(
        ISupportOperationSelector selector,
        ISupportAdjustmentRepository repository,
        ISupportSpanSystemRepository spanSystemRepository)
    {
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(spanSystemRepository);
        _selector = selector;
        _repository = repository;
        _spanSystemRepository = spanSystemRepository;
    }

    /// <summary>
    /// アプリケーション層でループ制御を行います。
    /// ドメインの選択結果はSupportOperationContextEntityとBoundingBoxValueObjectだけを返し、
    /// Autodeskのドメイン固有型は含まれません。
    /// キャンセルされるまで支持部材選択・対象選択を繰り返します。
    /// </summary>
    /// <param name="notifyValidationMessage">横方向部材と交差しない場合などの警告コールバック</param>
    /// <param name="selectedBusductId">選択ブスダクトのRevit要素ID</param>
    /// <param name="onStepCompleted">1ステップ完了（Commit後）のコールバック</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    public void ExecuteAdjustmentLoop(Action<string> notifyValidationMessage, ElementIdValueObject selectedBusductId, Action? onStepCompleted = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notifyValidationMessage);
        ArgumentNullException.ThrowIfNull(selectedBusductId);

        // キャプチャ開始時点の直接接続構成部材バウンディングボックスを収集します。
        SupportSpanSystemValueObject spanSystem = _spanSystemRepository.GetSupportSpanSystem(selectedBusductId);
        // Components without a bounding box are dropped, so the list may be shorter than the
        // component count or empty.
        List<AxisAlignedBoundingBoxValueObject> capturedBoundingBoxes = new();
        capturedBoundingBoxes.AddRange(spanSystem
            .Components
            .Select(c => c.BoundingBox)
            .Where(bb => bb != null)
            .Select(bb => bb!));
        IReadOnlyList<AxisAlignedBoundingBoxValueObject> connectedComponentBoundingBoxes = capturedBoundingBoxes;

        // Cancellation is checked only at the top of each pass, so a pick already in progress
        // finishes before the loop notices it.
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            SupportAdjustmentContextEntity? context;

            // An InvalidOperationException from the support pick is treated as a user-facing
            // validation message, and the pass is retried rather than aborting the loop.
            try
            {
                context = _selector.PickSupportForOperation();
            }
            catch (InvalidOperationException ex)
            {
                notifyValidationMessage(ex.Message);
                continue;
            }

            // A null context means no support was chosen, which ends the loop without notifying.
            if (context == null)
            {
                return;
            }

            // BoundingBoxは各Addinが事前にキャプチャ済み。ドメイン判定は共通変換後の値だけを使用する。
            if (connectedComponentBoundingBoxes.Count > 0)
            {
                List<AxisAlignedBoundingBoxValueObject> intersectingBoundingBoxes = new();
                // Keeps only the captured boxes that overlap the support when projected along its
                // horizontal steel.
                intersectingBoundingBoxes.AddRange(connectedComponentBoundingBoxes.Where(context.IntersectsAlongHorizontalSteel));
                IReadOnlyList<AxisAlignedBoundingBoxValueObject> intersects = intersectingBoundingBoxes;
                // The context is replaced only if at least one of those overlapping boxes also
                // lies within the steel span.
                if (intersects.Any(context.IsWithinHorizontalSteelSpan))
                {
                    // Type A では横鋼材端点として扱い、通常方向の Type C は構成部材の内部位置を正とする。
                    if (context.HorizontalDirection == SupportHorizontalDirectionEnum.Type_A_右方向から左方向)
                    {
                        // Same values as the picked context, but the overlapping boxes are passed
                        // as the last argument; other directions keep the picked context
                        // unchanged.
                        context = new SupportAdjustmentContextEntity(
                            context.ElementId,
                            context.OperationType,
                            context.HorizontalSteelDirection,
                            context.Position,
                            context.HorizontalSteelBoundingBox,
                            context.CurrentSupportedComponentBoundingBoxes,
                            intersects);
                    }
                }
            }

            // A null target means the user stopped at the second pick, so the loop ends without
            // writing anything.
            AxisAlignedBoundingBoxValueObject? targetComponentBoundingBox = _selector.PickTargetComponentBoundingBox();
            if (targetComponentBoundingBox == null)
            {
                return;
            }

            // 鋼材方向に投影して交差しない場合は警告して次のループへ
            if (!context.IntersectsAlongHorizontalSteel(targetComponentBoundingBox))
            {
                notifyValidationMessage("選択した構成部材は横鋼材方向と交差しません。別の構成部材を選択してください。");
                continue;
            }

            // Length and center are both derived from the same context and target before the
            // single repository write, so the two values stay consistent.
            LengthValueObject adjustedLength = context.CalculateAdjustedLength(targetComponentBoundingBox);
            PositionValueObject newCenterPosition = context.CalculateNewCenterPosition(targetComponentBoundingBox);
            _repository.SetHorizontalSteelLengthAndPosition(context.ElementId, context.OperationType, adjustedLength, newCenterPosition);
            // Runs only after a successful write; skipped passes never invoke it.
            onStepCompleted?.Invoke();
        }
    }
}
