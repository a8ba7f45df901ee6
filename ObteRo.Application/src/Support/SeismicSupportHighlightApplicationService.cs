/*
 * Temporarily colours placed supports and their member elements with one fixed highlight colour.
 * The service remembers the colour map it applied last, so ClearHighlight can restore exactly
 * those elements, and each new highlight first clears the previous one. All colour changes run
 * inside the unit of work. HighlightUntilNotificationClosed wraps a notification callback between
 * applying and clearing, and it reports failures from either step.
 */
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Domain.SupportPart;
using System.Runtime.ExceptionServices;

namespace ObteRo.Application.Support;

/// <summary>
/// 配置済み支持材ハイライトのアプリケーションサービスです。
/// </summary>
public sealed class SeismicSupportHighlightApplicationService
{
    /// <summary>
    /// Every target element gets this same colour.
    /// </summary>
    private static readonly RgbColorValueObject HighlightColor = new(57, 255, 20);

    /// <summary>
    /// This shared empty map is the state meaning nothing is highlighted.
    /// </summary>
    private static readonly IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> EmptyHighlightColors =
        new Dictionary<ElementIdValueObject, RgbColorValueObject>();

    private readonly ISupportMemberRepository _supportMemberRepository;
    private readonly ISupportSpanComponentColorRepository _colorRepository;
    private readonly IUnitOfWork _unitOfWork;

    /// <summary>
    /// This holds the map most recently applied, and it is the only record ClearHighlight uses to
    /// know what to restore.
    /// </summary>
    private IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> _lastAppliedHighlightColors = EmptyHighlightColors;

    /// <summary>
    /// SeismicSupportHighlightApplicationService を初期化します。
    /// </summary>
    public SeismicSupportHighlightApplicationService(
        ISupportMemberRepository supportMemberRepository,
        ISupportSpanComponentColorRepository colorRepository,
        IUnitOfWork unitOfWork)
    {
        ArgumentNullException.ThrowIfNull(supportMemberRepository);
        ArgumentNullException.ThrowIfNull(colorRepository);
        ArgumentNullException.ThrowIfNull(unitOfWork);

        _supportMemberRepository = supportMemberRepository;
        _colorRepository = colorRepository;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// 支持材をハイライト表示し、通知が閉じられた後にハイライトを解除します。
    /// </summary>
    public void HighlightUntilNotificationClosed(
        IReadOnlyList<ElementIdValueObject> elementIds,
        Action notifyAction)
    {
        ArgumentNullException.ThrowIfNull(elementIds);
        ArgumentNullException.ThrowIfNull(notifyAction);

        // An empty list still removes any earlier highlight before notifying.
        if (elementIds.Count == 0)
        {
            ClearHighlight();
            notifyAction();
            return;
        }

        ApplyHighlight(elementIds);

        Exception? notifyException = null;
        Exception? clearException = null;

        // Clearing runs in finally, so the highlight is removed even when the notification throws.
        try
        {
            notifyAction();
        }
        catch (Exception exception)
        {
            notifyException = exception;
        }
        finally
        {
            try
            {
                ClearHighlight();
            }
            catch (Exception exception)
            {
                clearException = exception;
            }
        }

        // When both steps fail, both exceptions are kept in one AggregateException.
        if (notifyException is not null && clearException is not null)
        {
            throw new AggregateException(
                "通知処理とハイライト解除処理の両方で例外が発生しました。",
                notifyException,
                clearException);
        }

        if (notifyException is not null)
        {
            // The exception is rethrown with its original stack trace rather than a new one.
            ExceptionDispatchInfo.Capture(notifyException).Throw();
        }

        if (clearException is not null)
        {
            ExceptionDispatchInfo.Capture(clearException).Throw();
        }
    }

    /// <summary>
    /// 配置済み支持材をハイライト表示します。
    /// </summary>
    public void ApplyHighlight(IReadOnlyList<ElementIdValueObject> elementIds)
    {
        ArgumentNullException.ThrowIfNull(elementIds);

        // Clearing first restores the previous targets before new colours are applied, so two
        // highlights never overlap.
        ClearHighlight();

        if (elementIds.Count == 0)
        {
            return;
        }

        IReadOnlyList<ElementIdValueObject> highlightTargetElementIds = BuildHighlightTargetElementIds(elementIds);
        Dictionary<ElementIdValueObject, RgbColorValueObject> colors = BuildHighlightColorMap(highlightTargetElementIds);

        _unitOfWork.Execute(
            "Highlight Placed Supports",
            () => _colorRepository.ApplyColors(colors));

        // The map is recorded only after Execute returns, so if applying throws, nothing is left
        // to restore later.
        _lastAppliedHighlightColors = colors;
    }

    /// <summary>
    /// 直前にハイライト表示した支持材の色を元に戻します。
    /// </summary>
    public void ClearHighlight()
    {
        // With nothing recorded, no unit of work is opened.
        if (_lastAppliedHighlightColors.Count == 0)
        {
            return;
        }

        _unitOfWork.Execute(
            "Restore Placed Supports Highlight",
            () => _colorRepository.RestoreColors(_lastAppliedHighlightColors));

        // The state is reset only after a successful restore, so a second call does nothing; if
        // restoring throws, the map is kept.
        _lastAppliedHighlightColors = EmptyHighlightColors;
    }

    private IReadOnlyList<ElementIdValueObject> BuildHighlightTargetElementIds(
        IReadOnlyList<ElementIdValueObject> supportIds)
    {
        // The set removes duplicates. For example, supports A and B that share member M give the
        // three targets A, B and M.
        var highlightTargetElementIds = new HashSet<ElementIdValueObject>();

        for (var index = 0; index < supportIds.Count; index++)
        {
            ElementIdValueObject supportId = supportIds[index];

            highlightTargetElementIds.Add(supportId);

            IReadOnlyDictionary<MemberRole, IReadOnlyList<ElementIdValueObject>>? memberElementIds =
                _supportMemberRepository.GetMemberElementIds(supportId);

            // With no member map, the support itself is still highlighted.
            if (memberElementIds is null)
            {
                continue;
            }

            foreach (IReadOnlyList<ElementIdValueObject> additionalMemberElementIds in memberElementIds.Values)
            {
                for (var memberIndex = 0; memberIndex < additionalMemberElementIds.Count; memberIndex++)
                {
                    highlightTargetElementIds.Add(additionalMemberElementIds[memberIndex]);
                }
            }
        }

        // The set is copied into an array, so the order follows the set's enumeration and not the
        // input.
        var result = new ElementIdValueObject[highlightTargetElementIds.Count];
        var resultIndex = 0;

        foreach (ElementIdValueObject elementId in highlightTargetElementIds)
        {
            result[resultIndex] = elementId;
            resultIndex++;
        }

        return result;
    }

    private static Dictionary<ElementIdValueObject, RgbColorValueObject> BuildHighlightColorMap(
        IReadOnlyList<ElementIdValueObject> elementIds)
    {
        var colors = new Dictionary<ElementIdValueObject, RgbColorValueObject>();

        for (var index = 0; index < elementIds.Count; index++)
        {
            colors[elementIds[index]] = HighlightColor;
        }

        return colors;
    }
}
