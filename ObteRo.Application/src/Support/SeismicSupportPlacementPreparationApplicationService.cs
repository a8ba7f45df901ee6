/*
 * Prepares the inputs for the two placement modes. Interval preparation fetches the support
 * placement path of the selected busduct and splits the placement-scope components into segments,
 * using a height tolerance. Free preparation loads the placement-scope components of the busduct
 * and requires at least one.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Seismic;
using ObteRo.Domain.Support;
using ObteRo.Domain.SystemComponent;

namespace ObteRo.Application.Support;

/// <summary>
/// 支持材配置の前処理を担当する Application 層のサービスです。
/// 区間配置用の準備結果と、自由配置用の配置対象構成部材一覧を作成します。
/// </summary>
public sealed class SeismicSupportPlacementPreparationApplicationService
{
    private readonly ISupportPlacementPathRepository _pathRepository;
    private readonly ISeismicSystemComponentRepository _seismicSystemComponentRepository;

    /// <summary>
    /// SeismicSupportPlacementPreparationApplicationService を初期化します。
    /// </summary>
    public SeismicSupportPlacementPreparationApplicationService(
        ISupportPlacementPathRepository pathRepository,
        ISeismicSystemComponentRepository seismicSystemComponentRepository)
    {
        ArgumentNullException.ThrowIfNull(pathRepository);
        ArgumentNullException.ThrowIfNull(seismicSystemComponentRepository);

        _pathRepository = pathRepository;
        _seismicSystemComponentRepository = seismicSystemComponentRepository;
    }

    /// <summary>
    /// 選択したダクトの支持材配置経路を取得し、配置対象範囲の構成部材を
    /// 高さ方向の許容値でセグメントに分割した準備結果を作成します。
    /// </summary>
    public SupportPlacementPreparationResultValueObject PrepareForIntervalPlacement(
        ElementIdValueObject selectedBusductId,
        SeismicTargetScopeResultValueObject targetScopeResult,
        SupportPlacementIntervalValueObject placementInterval,
        double zTolerance)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);
        ArgumentNullException.ThrowIfNull(targetScopeResult);
        ArgumentNullException.ThrowIfNull(placementInterval);

        // The path is fetched per busduct id.
        SupportPlacementPathValueObject path = _pathRepository.GetSupportPlacementPath(selectedBusductId);

        // The segmenting is done by the path value object, from the placement-scope component ids
        // and the given z tolerance.
        return path.PrepareSegments(targetScopeResult.PlacementScopeComponentIds, zTolerance);
    }

    /// <summary>
    /// 自由配置に使用する配置対象の構成部材一覧を取得します。
    /// </summary>
    public IReadOnlyList<SeismicSystemComponentEntity> PrepareForFreePlacement(
        ElementIdValueObject selectedBusductId,
        SeismicTargetScopeResultValueObject targetScopeResult)
    {
        ArgumentNullException.ThrowIfNull(selectedBusductId);
        ArgumentNullException.ThrowIfNull(targetScopeResult);

        // Only components listed in the placement scope are requested for this busduct.
        IReadOnlyList<SeismicSystemComponentEntity> components = _seismicSystemComponentRepository.GetPlacementScopeComponents(
            selectedBusductId,
            targetScopeResult.PlacementScopeComponentIds);

        // An empty result is raised here, so callers always receive at least one component.
        if (components.Count == 0)
        {
            throw new InvalidOperationException("支持材配置の対象範囲が存在しません。");
        }

        return components;
    }
}
