/*
 * Works out a colour for each component from support span results and the allowable Lsx and Lsy
 * values, then applies those colours or restores them inside the unit of work. Both public methods
 * build the same colour map through one private evaluation step. That step turns the three scope
 * id lists into sets, pairs them with the busduct's span system and the limits, and hands them to
 * the domain service.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;
using ObteRo.Application.UnitOfWork;

namespace ObteRo.Application.Support;

/// <summary>
/// 支持材区間ごとに構成部材へ色を適用するユースケースのアプリケーションサービスです。
/// </summary>
public sealed class SeismicSupportSpanColoringApplicationService
{
    private readonly ISupportSpanSystemRepository _systemRepository;
    private readonly ISupportSpanComponentColorRepository _colorRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly SupportSpanColoringDomainService _coloringDomainService;

    /// <summary>
    /// SeismicSupportSpanColoringApplicationService を初期化します。
    /// </summary>
    public SeismicSupportSpanColoringApplicationService(
        ISupportSpanSystemRepository systemRepository,
        ISupportSpanComponentColorRepository colorRepository,
        IUnitOfWork unitOfWork,
        SupportSpanColoringDomainService coloringDomainService)
    {
        ArgumentNullException.ThrowIfNull(systemRepository);
        ArgumentNullException.ThrowIfNull(colorRepository);
        ArgumentNullException.ThrowIfNull(unitOfWork);
        ArgumentNullException.ThrowIfNull(coloringDomainService);

        _systemRepository = systemRepository;
        _colorRepository = colorRepository;
        _unitOfWork = unitOfWork;
        _coloringDomainService = coloringDomainService;
    }

    /// <summary>
    /// 支持材計算結果と入力閾値に基づいて、構成部材へ対応色を適用します。
    /// </summary>
    public void ApplyComponentColorsBySupportSpan(
        ElementIdValueObject selectedBusductId,
        SeismicTargetScopeResultValueObject targetScopeResult,
        double? allowableLsx,
        double? allowableLsy,
        IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
    {
        // The argument checks run inside the evaluation, so invalid input fails before any unit of
        // work starts.
        IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> colors = EvaluateComponentColorsBySupportSpan(
            selectedBusductId,
            targetScopeResult,
            allowableLsx,
            allowableLsy,
            supportSpanResults);

        // The colours are applied as one named unit of work.
        _unitOfWork.Execute(
            "Apply Component Colors By Support Span",
            () => _colorRepository.ApplyColors(colors));
    }

    /// <summary>
    /// 支持材区間の着色変更を取り消すために、構成部材の色を元に戻します。
    /// </summary>
    public void RestoreComponentColorsBySupportSpan(
        ElementIdValueObject selectedBusductId,
        SeismicTargetScopeResultValueObject targetScopeResult,
        double? allowableLsx,
        double? allowableLsy,
        IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
    {
        // The map is computed again rather than stored, so the same arguments as the apply call
        // are needed to restore the same elements.
        IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> colors = EvaluateComponentColorsBySupportSpan(
            selectedBusductId,
            targetScopeResult,
            allowableLsx,
            allowableLsy,
            supportSpanResults);

        _unitOfWork.Execute(
            "Restore Component Colors By Support Span",
            () => _colorRepository.RestoreColors(colors));
    }

    private IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> EvaluateComponentColorsBySupportSpan(
        ElementIdValueObject selectedBusductId,
        SeismicTargetScopeResultValueObject targetScopeResult,
        double? allowableLsx,
        double? allowableLsy,
        IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
    {
        // The allowable limits are not checked, and null values go into the condition unchanged.
        ArgumentNullException.ThrowIfNull(selectedBusductId);
        ArgumentNullException.ThrowIfNull(targetScopeResult);
        ArgumentNullException.ThrowIfNull(supportSpanResults);

        // Each scope list becomes a set, so duplicate ids are removed.
        var supportSpanScopeComponentIdSet = new HashSet<ElementIdValueObject>();
        foreach (ElementIdValueObject componentId in targetScopeResult.SupportSpanScopeComponentIds)
        {
            supportSpanScopeComponentIdSet.Add(componentId);
        }

        var strengthScopeComponentIdSet = new HashSet<ElementIdValueObject>();
        foreach (ElementIdValueObject componentId in targetScopeResult.StrengthScopeComponentIds)
        {
            strengthScopeComponentIdSet.Add(componentId);
        }

        var colorScopeComponentIdSet = new HashSet<ElementIdValueObject>();
        foreach (ElementIdValueObject componentId in targetScopeResult.ColorScopeComponentIds)
        {
            colorScopeComponentIdSet.Add(componentId);
        }

        // The constructor takes the colour scope first, then the span scope and strength scope,
        // which is a different order from how the sets were built above.
        var condition = new SupportSpanColoringConditionValueObject(
            _systemRepository.GetSupportSpanSystem(selectedBusductId),
            colorScopeComponentIdSet,
            supportSpanScopeComponentIdSet,
            strengthScopeComponentIdSet,
            allowableLsx,
            allowableLsy);

        // The domain service's map is returned directly to the apply or restore call.
        return _coloringDomainService.Evaluate(condition, supportSpanResults);
    }
}
