/*
 * Runs the clamp support span calculation for one selected busduct. The repository loads the
 * support span system for that busduct ID. That system is then packed with the span-scope and
 * strength-scope component ID sets from the target scope result into a condition value, and the
 * domain service calculates from that condition. The public method only forwards to a private core
 * method, where the argument checks happen, and the service keeps no state beyond its two injected
 * collaborators.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

/// <summary>
/// 地震時配管等クランプ支持間隔計算のユースケースを実装したクラス
/// </summary>
public sealed class SeismicSupportSpanEvaluationApplicationService : ISeismicSupportSpanEvaluationApplicationService
{
    /// <summary>
    /// 条件計算対象の支持部材系情報リポジトリを表すフィールド
    /// </summary>
    private readonly ISupportSpanSystemRepository _repository;

    /// <summary>
    /// 支持間隔計算ドメインサービスを表すフィールド
    /// </summary>
    private readonly SupportSpanCalculationDomainService _domainService;

    /// <summary>
    /// 条件計算対象の支持部材系情報リポジトリと支持間隔計算ドメインサービスを指定するコンストラクタ
    /// </summary>
    public SeismicSupportSpanEvaluationApplicationService(ISupportSpanSystemRepository repository, SupportSpanCalculationDomainService domainService)
    {
        // Both collaborators are checked here, so a missing dependency fails when the service is
        // built rather than on the first calculation.
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(domainService);

        _repository = repository;
        _domainService = domainService;
    }

    /// <summary>
    /// 選択されたバスダクトIDと地震極値探索処理部・支持間計算部・支持強度計算部条件計算対象を取得して、支持間隔計算を実行するメソッド
    /// </summary>
    public IReadOnlyList<SupportSpanCalculationResultValueObject> CalculateSupportSpans(
        ElementIdValueObject selectedBusductId,
        SeismicTargetScopeResultValueObject targetScopeResult)
    {
        return CalculateSupportSpansCore(selectedBusductId, targetScopeResult);
    }

    /// <summary>
    /// 地震時配管等クランプ支持間隔計算を実行するメソッド
    /// </summary>
    private IReadOnlyList<SupportSpanCalculationResultValueObject> CalculateSupportSpansCore(
        ElementIdValueObject selectedBusductId,
        SeismicTargetScopeResultValueObject targetScopeResult)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);
        ArgumentNullException.ThrowIfNull(targetScopeResult);

        // The system is loaded before the scope IDs are read, so every repository lookup for the
        // busduct happens before the condition is built.
        var system = _repository.GetSupportSpanSystem(selectedBusductId);

        // ドメインへ渡す
        var condition = new SupportSpanCalculationConditionValueObject(
            system,
            targetScopeResult.SupportSpanScopeComponentIds,
            targetScopeResult.StrengthScopeComponentIds);

        // 地震時配管等クランプ支持間隔計算
        return _domainService.Calculate(condition);
    }
}
