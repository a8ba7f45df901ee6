/*
 * Colors support members by their strength decisions and remembers the colors last applied so they
 * can be restored. A caller first narrows span results with SelectTargetSupportSpanResults, then
 * passes them with per-support horizontal and vertical decisions to
 * ApplySupportMemberColorsByStrength. That method looks up each support's member map and builds
 * evaluations, and supports lacking a decision or a member map are returned instead of aborting
 * the run. The domain service turns the evaluations into a member-to-color map, which is written
 * in one unit-of-work call and later handed back to the color repository by
 * RestoreSupportMemberColorsByStrength.
 */
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

public sealed class SeismicSupportStrengthColoringApplicationService
{
    private readonly SupportStrengthColoringDomainService _strengthColoringDomainService;
    private readonly ISupportMemberRepository _supportMemberRepository;
    private readonly ISupportSpanComponentColorRepository _colorRepository;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Holds only the map from the most recent apply, since each apply replaces it, so a restore
    /// covers only the latest batch. It starts empty, so a restore before any apply does nothing.
    /// </summary>
    private IReadOnlyDictionary<ElementIdValueObject, RgbColorValueObject> _lastAppliedColors
        = new Dictionary<ElementIdValueObject, RgbColorValueObject>();

    public SeismicSupportStrengthColoringApplicationService(
        SupportStrengthColoringDomainService strengthColoringDomainService,
        ISupportMemberRepository supportMemberRepository,
        ISupportSpanComponentColorRepository colorRepository,
        IUnitOfWork unitOfWork)
    {
        ArgumentNullException.ThrowIfNull(strengthColoringDomainService);
        ArgumentNullException.ThrowIfNull(supportMemberRepository);
        ArgumentNullException.ThrowIfNull(colorRepository);
        ArgumentNullException.ThrowIfNull(unitOfWork);

        _strengthColoringDomainService = strengthColoringDomainService;
        _supportMemberRepository = supportMemberRepository;
        _colorRepository = colorRepository;
        _unitOfWork = unitOfWork;
    }

    public IReadOnlyList<SupportSpanCalculationResultValueObject> SelectTargetSupportSpanResults(
        SeismicTargetScopeResultValueObject targetScopeResult,
        IReadOnlyList<SupportSpanCalculationResultValueObject> supportSpanResults)
    {
        return _strengthColoringDomainService
            .SelectTargetSupportSpanResults(targetScopeResult, supportSpanResults);
    }

    public IReadOnlyList<ElementIdValueObject> ApplySupportMemberColorsByStrength(
        IReadOnlyList<SupportSpanCalculationResultValueObject> targetSupportSpanResults,
        IReadOnlyDictionary<ElementIdValueObject, (SupportStrengthDecisionValueObject HorizontalDecision, SupportStrengthDecisionValueObject VerticalDecision)> decisionsBySupport)
    {
        ArgumentNullException.ThrowIfNull(targetSupportSpanResults);
        ArgumentNullException.ThrowIfNull(decisionsBySupport);

        var evaluations = new List<SupportStrengthColoringEvaluationValueObject>();
        var unevaluated = new List<ElementIdValueObject>();

        for (int i = 0; i < targetSupportSpanResults.Count; i++)
        {
            var r = targetSupportSpanResults[i];
            // Any exception for one support is caught, whether it is one of the two thrown just
            // below or one from the member repository; that support's ID goes into the returned
            // list and the loop moves on. For example, three results where the second has no
            // decision give two evaluations and one unevaluated ID.
            try
            {
                if (!decisionsBySupport.TryGetValue(r.SupportElementId, out var dec))
                    throw new InvalidOperationException(
                        "指定した支持材に対応する強度判定結果が存在しません。");

                var memberMap = _supportMemberRepository.GetMemberElementIds(r.SupportElementId)
                    ?? throw new InvalidOperationException(
                        "指定した支持材に対応する部材情報が存在しません。");

                evaluations.Add(new SupportStrengthColoringEvaluationValueObject(
                    memberMap,
                    dec.HorizontalDecision,
                    dec.VerticalDecision));
            }
            catch (Exception)
            {
                unevaluated.Add(r.SupportElementId);
            }
        }

        // 判定不能分は未適用・前回色維持のため、判定可能分のみここで適用
        if (evaluations.Count > 0)
            ApplySupportMemberColorsByStrength(evaluations);

        return unevaluated;
    }

    public void ApplySupportMemberColorsByStrength(
        IReadOnlyList<SupportStrengthColoringEvaluationValueObject> evaluations)
    {
        ArgumentNullException.ThrowIfNull(evaluations);

        // The colors are built before the unit of work opens. The field is set only after Execute
        // returns, so if applying throws, the previous map is still kept for restore.
        var colors = _strengthColoringDomainService.BuildMemberColors(evaluations);
        _unitOfWork.Execute("Apply Support Member Colors By Strength", () =>
        {
            _colorRepository.ApplyColors(colors);
        });

        _lastAppliedColors = colors;
    }

    public void RestoreSupportMemberColorsByStrength()
    {
        // The field is cleared after a restore, so a second restore call returns here without
        // touching any colors.
        if (_lastAppliedColors.Count == 0)
            return;

        _unitOfWork.Execute("Restore Support Member Colors By Strength", () =>
        {
            _colorRepository.RestoreColors(_lastAppliedColors);
        });

        _lastAppliedColors = new Dictionary<ElementIdValueObject, RgbColorValueObject>();
    }
}
