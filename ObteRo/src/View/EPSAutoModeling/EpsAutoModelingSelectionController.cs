/*
 * Turns the left grid's selection into a context, hands it to the view model, and sets the right
 * grid's edit flag from it. CreateSelectionContext gathers the view model's column keys into an
 * ordinal set and takes the visible system count from the coordinator, then delegates to the
 * factory with the left grid given at construction. When the data context is not the expected view
 * model, the context has no key or row and no view model is updated.
 */
using System;
using System.Collections.Generic;
using ObteRo.Models.EPSAutoModeling;
using ObteRo.ViewModel;

namespace ObteRo.View.EPSAutoModeling;

/// <summary>
/// 左グリッドの選択状態を右グリッドへ反映する役割を担当する。
/// </summary>
/// <remarks>
/// ビジネスロジックは委譲する。
/// </remarks>
internal sealed class EpsAutoModelingSelectionController
{
    /// <summary>
    /// 左グリッドを保持する。
    /// </summary>
    private readonly System.Windows.Controls.DataGrid _leftDataGrid;

    /// <summary>
    /// 値を保持するフィールド。
    /// </summary>
    private readonly EpsAutoModelingSelectionContextFactory _selectionContextFactory;

    /// <summary>
    /// 必要な依存関係を初期化する。
    /// </summary>
    /// <param name="leftDataGrid">処理に必要なコントロール。</param>
    /// <param name="selectionContextFactory">処理に必要な入力値。</param>
    public EpsAutoModelingSelectionController(
        System.Windows.Controls.DataGrid leftDataGrid,
        EpsAutoModelingSelectionContextFactory selectionContextFactory)
    {
        _leftDataGrid = leftDataGrid ?? throw new ArgumentNullException(nameof(leftDataGrid));
        _selectionContextFactory = selectionContextFactory ?? throw new ArgumentNullException(nameof(selectionContextFactory));
    }

    /// <summary>
    /// 更新処理を行う。
    /// </summary>
    /// <param name="dataContext">処理に必要な入力値。</param>
    /// <param name="gridCoordinator">処理に必要な入力値。</param>
    public void UpdateInteractionState(object? dataContext, EpsAutoModelingGridCoordinator? gridCoordinator)
    {
        // The context is built once, so the view model and the right grid's edit flag both act on
        // the same selection.
        EpsAutoModelingSelectionContext selectionContext = CreateSelectionContext(dataContext, gridCoordinator);

        if (dataContext is EPSAutoModelingViewModel viewModel)
        {
            viewModel.UpdateInteractionState(selectionContext);
        }

        // The right grid is editable exactly when a column key was resolved, even with no row; a
        // null coordinator skips this step.
        gridCoordinator?.ApplyRightDetailEditability(selectionContext.SelectedColumnKey != null);
    }

    /// <summary>
    /// 新しい値を作成して返す。
    /// </summary>
    /// <param name="dataContext">処理に必要な入力値。</param>
    /// <param name="gridCoordinator">処理に必要な入力値。</param>
    /// <returns>返却値。</returns>
    public EpsAutoModelingSelectionContext CreateSelectionContext(
        object? dataContext,
        EpsAutoModelingGridCoordinator? gridCoordinator)
    {
        if (dataContext is not EPSAutoModelingViewModel viewModel)
        {
            return new EpsAutoModelingSelectionContext(
                SelectedColumnKey: null,
                SelectedRow: null,
                VisibleSystemCount: gridCoordinator?.GetVisibleSystemColumns().Count ?? 0);
        }

        // Ordinal comparison makes the header text match a key only when it is exactly equal, case
        // included.
        HashSet<string> availableColumnKeys = new(StringComparer.Ordinal);
        foreach (string columnKey in viewModel.ColumnsByKey.Keys)
        {
            availableColumnKeys.Add(columnKey);
        }

        // Without a coordinator the count is 0.
        int visibleSystemCount = gridCoordinator?.GetVisibleSystemColumns().Count ?? 0;

        return _selectionContextFactory.Create(_leftDataGrid, availableColumnKeys, visibleSystemCount);
    }
}
