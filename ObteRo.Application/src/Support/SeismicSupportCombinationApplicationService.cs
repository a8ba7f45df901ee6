/*
 * Runs a loop that combines seismic supports two at a time. Each pass picks a first and a second
 * support through the selector, rejects a pair that is the same element or cannot be combined, and
 * then works out the combined length, bolt pitch and new centre position from the first support
 * over both supports' bounding boxes. It passes these values to the repository. The loop ends only
 * on cancellation or when either pick returns null, and every validation failure starts over from
 * a fresh first pick.
 */
using ObteRo.Domain.Geometry;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

/// <summary>
/// ユースケース「耐震支持材結合」のアプリケーションサービスです。
/// </summary>
public sealed class SeismicSupportCombinationApplicationService
{
    private readonly ISupportCombinationSelector _selector;
    private readonly ISupportCombinationRepository _repository;

    /// <summary>
    /// SeismicSupportCombinationApplicationService を初期化します。
    /// </summary>
    public SeismicSupportCombinationApplicationService(
        ISupportCombinationSelector selector,
        ISupportCombinationRepository repository)
    {
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(repository);

        _selector = selector;
        _repository = repository;
    }

    /// <summary>
    /// 連続選択と結合を、ユーザーのキャンセルで終了するまで繰り返し実行します。
    /// </summary>
    public void ExecuteCombinationLoop(
        Action<string> notifyValidationMessage,
        Action? onStepCompleted = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(notifyValidationMessage);

        // Each pass needs two fresh picks, so a rejected pair never carries its first support into
        // the next pass.
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            SupportCombinationContextEntity? firstSupport;
            try
            {
                firstSupport = _selector.PickSupportForCombination();
            }
            catch (InvalidOperationException exception)
            {
                notifyValidationMessage(exception.Message);
                continue;
            }

            // A null pick ends the whole loop, not just this pass, even when it comes as the
            // second pick.
            if (firstSupport is null)
            {
                break;
            }

            SupportCombinationContextEntity? secondSupport;
            try
            {
                secondSupport = _selector.PickSupportForCombination();
            }
            catch (InvalidOperationException exception)
            {
                notifyValidationMessage(exception.Message);
                continue;
            }

            if (secondSupport is null)
            {
                break;
            }

            // Two picks of the same element are caught before the geometric check.
            if (firstSupport.ElementId == secondSupport.ElementId)
            {
                notifyValidationMessage("同じ支持材が選択されています。異なる2つの支持材を選択してください。");
                continue;
            }

            if (!firstSupport.CanCombineWith(secondSupport))
            {
                notifyValidationMessage("選択した支持材は横部材方向で交差しません。横部材方向で交差する支持材のみ選択してください。");
                continue;
            }

            // The supported-component boxes of both supports are joined into one list, so the
            // first support's calculations cover the union of both.
            var boundingBoxes = new List<AxisAlignedBoundingBoxValueObject>();
            boundingBoxes.AddRange(firstSupport.CurrentSupportedComponentBoundingBoxes);
            boundingBoxes.AddRange(secondSupport.CurrentSupportedComponentBoundingBoxes);

            var combinedLength = firstSupport.CalculateCombinedLength(boundingBoxes);
            // The bolt pitch is derived from the combined length just computed, so this call must
            // come after it.
            var boltPitch = firstSupport.TryCalculateBoltPitch(combinedLength);
            var centerPosition = firstSupport.CalculateNewCenterPosition(boundingBoxes);

            // The first support's id and operation type lead the call, and the second support's id
            // goes in as a one-element collection expression.
            _repository.CombineSupports(
                firstSupport.ElementId,
                firstSupport.OperationType,
                combinedLength,
                boltPitch,
                centerPosition,
                [secondSupport.ElementId]);

            onStepCompleted?.Invoke();
        }
    }
}
