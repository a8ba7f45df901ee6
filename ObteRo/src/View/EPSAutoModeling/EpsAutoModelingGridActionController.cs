/*
 * Turns grid commands from the EPS auto-modeling screen into calls on the view model and the grid
 * coordinator, and keeps no state of its own. Each method returns false, or does nothing, when the
 * view model or coordinator it needs is null. Copying or pasting a system column first commits
 * pending cell edits in both template grids, so the view model works on the latest values. Pasting
 * over a system, deleting a system and deleting a row each ask the view model to confirm before
 * any change. Row and branch actions act on the view model's SelectedDetailRow.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using ObteRo.Models.EPSAutoModeling;
using ObteRo.ViewModel;

namespace ObteRo.View.EPSAutoModeling
{
    /// <summary>
    /// EPSオートモデリング画面のグリッド操作を ViewModel の業務処理へ委譲する。
    /// </summary>
    internal sealed class EpsAutoModelingGridActionController
    {
        /// <summary>
        /// 編集中の入力値を確定した後、選択配管系統列の内容をコピーする。
        /// </summary>
        /// <param name="viewModel">画面状態と業務処理を保持する ViewModel。</param>
        /// <param name="inputController">編集中の入力値を確定する入力制御。</param>
        /// <param name="rightDataGrid">右側延長端敷設条件テンプレートのグリッド。</param>
        /// <param name="leftDataGrid">左側延長端敷設条件テンプレートのグリッド。</param>
        public void CopySelectedSystem(
            EPSAutoModelingViewModel? viewModel,
            EpsAutoModelingInputController inputController,
            DataGrid rightDataGrid,
            DataGrid leftDataGrid)
        {
            // These checks run before the view-model check, so a null collaborator throws even
            // when there is no view model.
            ArgumentNullException.ThrowIfNull(inputController);
            ArgumentNullException.ThrowIfNull(rightDataGrid);
            ArgumentNullException.ThrowIfNull(leftDataGrid);

            if (viewModel is null)
            {
                return;
            }

            // Commits first, so a cell still being edited is included in the copied data.
            inputController.CommitPendingGridEdits(rightDataGrid, leftDataGrid);
            viewModel.CopySelectedSystem();
        }

        /// <summary>
        /// コピー済みの配管系統データを選択配管系統列へ貼り付ける。
        /// </summary>
        /// <param name="viewModel">画面状態と業務処理を保持する ViewModel。</param>
        /// <param name="inputController">編集中の入力値を確定する入力制御。</param>
        /// <param name="rightDataGrid">右側延長端敷設条件テンプレートのグリッド。</param>
        /// <param name="leftDataGrid">左側延長端敷設条件テンプレートのグリッド。</param>
        /// <returns>貼り付けを実行した場合は true。</returns>
        public bool TryPasteSelectedSystem(
            EPSAutoModelingViewModel? viewModel,
            EpsAutoModelingInputController inputController,
            DataGrid rightDataGrid,
            DataGrid leftDataGrid)
        {
            ArgumentNullException.ThrowIfNull(inputController);
            ArgumentNullException.ThrowIfNull(rightDataGrid);
            ArgumentNullException.ThrowIfNull(leftDataGrid);

            // With nothing copied, it returns false without committing edits or asking the user.
            if (viewModel is null || !viewModel.HasCopiedSystemData)
            {
                return false;
            }

            // Edits are committed before the confirmation, so they stay committed even if the user
            // then cancels the paste.
            inputController.CommitPendingGridEdits(rightDataGrid, leftDataGrid);
            if (!viewModel.ConfirmPasteToSelectedSystem())
            {
                return false;
            }

            // Returns true once PasteToSelectedSystem has been called; that call's own outcome is
            // not checked here.
            viewModel.PasteToSelectedSystem();
            return true;
        }

        /// <summary>
        /// 非表示中の配管系統列を次の一列だけ表示する。
        /// </summary>
        /// <param name="gridCoordinator">表示中の配管系統列を管理するグリッド調整部品。</param>
        /// <returns>表示を拡張した場合は true。</returns>
        public bool TryAddSystemColumn(EpsAutoModelingGridCoordinator? gridCoordinator)
        {
            if (gridCoordinator is null)
            {
                return false;
            }

            // Passes the coordinator's result straight through.
            return gridCoordinator.TryShowNextHiddenSystemColumn();
        }

        /// <summary>
        /// 確認後に選択中の配管系統データを削除し、最後に表示されている列を非表示にする。
        /// </summary>
        /// <param name="viewModel">画面状態と業務処理を保持する ViewModel。</param>
        /// <param name="gridCoordinator">表示中の配管系統列を管理するグリッド調整部品。</param>
        /// <returns>削除と非表示が完了した場合は true。</returns>
        public bool TryDeleteSelectedSystem(EPSAutoModelingViewModel? viewModel, EpsAutoModelingGridCoordinator? gridCoordinator)
        {
            if (viewModel is null || gridCoordinator is null)
            {
                return false;
            }

            var visibleColumns = gridCoordinator.GetVisibleSystemColumns();
            // The last visible system column can never be deleted. With zero or one visible
            // column, this returns false before any confirmation.
            if (visibleColumns.Count <= 1)
            {
                return false;
            }

            if (!viewModel.ConfirmDeleteSelectedSystem())
            {
                return false;
            }

            // The keys of all visible columns become the candidate list. For example, if columns
            // A, B and C are visible, DeleteSelectedSystem receives [A, B, C].
            var candidateIds = visibleColumns.Select(item => item.ColumnKey);
            if (!viewModel.DeleteSelectedSystem([.. candidateIds]))
            {
                return false;
            }

            // Runs only after the delete succeeds. The column hidden is the last visible one, not
            // necessarily the one whose data was deleted.
            gridCoordinator.HideLastVisibleSystemColumn();
            return true;
        }

        /// <summary>
        /// 詳細データグリッドで選択中の行の上または下へ新しい行を差し込む。
        /// </summary>
        /// <param name="viewModel">画面状態と業務処理を保持する ViewModel。</param>
        /// <param name="insertAbove">選択中行の上へ挿入する場合は true、下へ挿入する場合は false。</param>
        /// <returns>行を挿入した場合は true。</returns>
        public bool TryInsertSelectedRow(EPSAutoModelingViewModel? viewModel, bool insertAbove)
        {
            // A null view model and a missing selection both end here, so viewModel is non-null
            // whenever selectedRow is set.
            var selectedRow = viewModel?.SelectedDetailRow;
            if (selectedRow is null)
            {
                return false;
            }

            if (viewModel!.CanAddRow is false)
            {
                return false;
            }

            // Success means InsertRowRelative returned a row; the new row goes above or below the
            // selection depending on insertAbove.
            var insertedRow = viewModel.InsertRowRelative(selectedRow, insertAbove);
            return insertedRow is not null;
        }

        /// <summary>
        /// 詳細データグリッドで選択中の行を確認後に削除する。
        /// </summary>
        /// <param name="viewModel">画面状態と業務処理を保持する ViewModel。</param>
        /// <returns>行を削除した場合は true。</returns>
        public bool TryDeleteSelectedRow(EPSAutoModelingViewModel? viewModel)
        {
            var selectedRow = viewModel?.SelectedDetailRow;
            if (selectedRow is null)
            {
                return false;
            }

            if (viewModel!.CanDeleteRow is false)
            {
                return false;
            }

            // The confirmation receives the row, and a refusal returns false before DeleteRow
            // runs.
            if (!viewModel.ConfirmDeleteRow(selectedRow))
            {
                return false;
            }

            return viewModel.DeleteRow(selectedRow);
        }

        /// <summary>
        /// 選択中行のブランチセルの値をコピーする。
        /// </summary>
        /// <param name="viewModel">画面状態と業務処理を保持する ViewModel。</param>
        public void CopySelectedBranch(EPSAutoModelingViewModel? viewModel)
        {
            var selectedRow = viewModel?.SelectedDetailRow;
            if (selectedRow is null)
            {
                return;
            }

            // Unlike the system-column copy, no pending grid edits are committed first.
            viewModel!.CopySelectedBranchCell(selectedRow);
        }

        /// <summary>
        /// コピー済みのブランチ値を選択中行のブランチセルへ貼り付ける。
        /// </summary>
        /// <param name="viewModel">画面状態と業務処理を保持する ViewModel。</param>
        /// <returns>貼り付けを実行した場合は true。</returns>
        public bool TryPasteSelectedBranch(EPSAutoModelingViewModel? viewModel)
        {
            var selectedRow = viewModel?.SelectedDetailRow;
            if (selectedRow is null)
            {
                return false;
            }

            // Returns the view model's paste result directly.
            return viewModel!.PasteToSelectedBranchCell(selectedRow);
        }
    }
}
