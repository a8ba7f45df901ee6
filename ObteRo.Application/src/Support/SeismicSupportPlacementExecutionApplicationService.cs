/*
 * Places seismic support families through the placement repository. Execute rejects an empty
 * support list and delegates the placement. ExecuteIntervalPlacement builds the supports from a
 * preparation result for the given interval and operation type, then sets each support's operation
 * lengths from the busduct section at its position before calling Execute.
 */
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

/// <summary>
/// 耐震支持材の配置実行ユースケースのアプリケーションサービスです。
/// </summary>
public sealed class SeismicSupportPlacementExecutionApplicationService
{
    private readonly ISupportPlacementRepository _repository;

    /// <summary>
    /// SeismicSupportPlacementExecutionApplicationService を初期化します。
    /// </summary>
    public SeismicSupportPlacementExecutionApplicationService(
        ISupportPlacementRepository repository)
    {
        ArgumentNullException.ThrowIfNull(repository);
        _repository = repository;
    }

    /// <summary>
    /// 支持材配置定義と配置確定済み支持材一覧を使って支持材ファミリを配置します。
    /// 配置処理はリポジトリの実装に委譲します。
    /// </summary>
    public IReadOnlyList<ElementIdValueObject> Execute(
        SupportStructureSelectionValueObject selection,
        IReadOnlyList<SupportEntity> supports)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(supports);

        // An empty list is treated as a bad argument, and the repository is never called.
        if (supports.Count == 0)
        {
            throw new ArgumentException(
                "配置する支持材が指定されていません。",
                nameof(supports));
        }

        // The placed element ids come directly from the repository.
        return _repository.PlaceSupports(selection, supports);
    }

    /// <summary>
    /// 区間配置時の準備結果から配置対象の支持材一覧を作成し、決定した縦横方向の長さを設定した後に配置します。
    /// 配置対象支持材の作成は準備結果に委譲します。
    /// </summary>
    public IReadOnlyList<ElementIdValueObject> ExecuteIntervalPlacement(
        SupportStructureSelectionValueObject selection,
        SupportPlacementPreparationResultValueObject preparationResult,
        SupportPlacementIntervalValueObject placementInterval,
        IBusductSectionDimensionSelector busductSectionDimensionSelector)
    {
        // 必須引数の存在を確認します。
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(preparationResult);
        ArgumentNullException.ThrowIfNull(placementInterval);
        ArgumentNullException.ThrowIfNull(busductSectionDimensionSelector);

        // 配置対象支持材一覧を作成します。
        IReadOnlyList<SupportEntity> supports = preparationResult.CreateIntervalPlacementSupports(
            placementInterval,
            selection.SupportShape.OperationType);

        // 配置する支持材が存在しない場合は例外とします。
        if (supports.Count == 0)
        {
            // An empty derived list raises InvalidOperationException here, so the
            // ArgumentException in Execute is not reached on this path.
            throw new InvalidOperationException("支持材を配置できる区間が存在しません。");
        }

        for (var index = 0;
            index < supports.Count;
            index++)
        {
            // 配置位置の断面寸法から縦横方向の長さを決定します。
            SupportEntity support = supports[index];

            // The section is looked up by component and Position for each support in turn.
            BusductSectionDimensionValueObject sectionDimension = busductSectionDimensionSelector.GetSectionDimension(
                support.ComponentId,
                support.Position);

            // The supports are changed in place, so the lengths set here are what Execute passes
            // on.
            support.DetermineOperationLengths(sectionDimension.LayoutDirection, sectionDimension.Width, sectionDimension.Height);
        }

        // The list is already known to be non-empty, so Execute's check passes.
        return Execute(selection, supports);
    }
}
