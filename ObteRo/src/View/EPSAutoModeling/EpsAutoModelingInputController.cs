/*
 * Supplies the bodies of event handlers for the screen's text inputs and grids: it filters typed
 * and pasted characters to digits (or digits and dots), remembers the demand and power factor text
 * when each field gains focus, runs entered text through the view model's normalizers, and pushes
 * pending grid edits into their bindings. The remembered text is shared state, so a field's
 * GotFocus handler has to run before its Normalize method, which hands the earlier text to the
 * view model. Each Normalize method writes the result back to the TextBox and then pushes it to
 * the binding source, so the source receives the normalized value rather than the raw input.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Media;
using ObteRo.ViewModel;

namespace ObteRo.View.EPSAutoModeling;

/// <summary>
/// EPS 自動モデル生成画面の入力正規化まわりを担当するコントローラー。
/// </summary>
public sealed class EpsAutoModelingInputController
{
    /// <summary>
    /// 値の初期値を取得または設定する。
    /// </summary>
    public string PreviousDemandFactorText { get; private set; } = string.Empty;

    /// <summary>
    /// 値の初期値を取得または設定する。
    /// </summary>
    public string PreviousPowerFactorText { get; private set; } = string.Empty;

    /// <summary>
    /// 数値入力前の確認処理を実行する。
    /// </summary>
    /// <param name="e">処理に必要なイベント情報。</param>
    /// <remarks>
    /// 仕様書: 3.2 単位
    /// </remarks>
    public void HandleNumericPreviewTextInput(TextCompositionEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Setting Handled blocks the typed text, so only text made entirely of digits gets
        // through. char.IsDigit accepts any Unicode decimal digit, such as full-width digits, not
        // only 0-9, and empty text passes because All is true for an empty sequence.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    /// <summary>
    /// 貼り付け直前の確認処理を実行する。
    /// </summary>
    /// <param name="e">処理に必要なイベント情報。</param>
    /// <remarks>
    /// 仕様書: 3.2 単位
    /// </remarks>
    public void HandleNumericPasting(DataObjectPastingEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        // A paste that carries no string format, for example only an image, is cancelled outright.
        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        string pastedText = (string)e.DataObject.GetData(typeof(string));
        // The whole pasted string must be digits; a single other character, as in '12a', cancels
        // the entire paste instead of filtering it out.
        if (!pastedText.All(char.IsDigit))
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// 数値入力前の確認処理を実行する。
    /// </summary>
    /// <param name="e">処理に必要なイベント情報。</param>
    /// <remarks>
    /// 仕様書: 3.2 単位
    /// </remarks>
    public void HandleDecimalPreviewTextInput(TextCompositionEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Dots are accepted at any position and in any number; this only filters characters and
        // leaves the shape of the value to the normalizers.
        e.Handled = !e.Text.All(character => char.IsDigit(character) || character == '.');
    }

    /// <summary>
    /// 貼り付け直前の確認処理を実行する。
    /// </summary>
    /// <param name="e">処理に必要なイベント情報。</param>
    /// <remarks>
    /// 仕様書: 3.2 単位
    /// </remarks>
    public void HandleDecimalPasting(DataObjectPastingEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);

        if (!e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        string pastedText = (string)e.DataObject.GetData(typeof(string));
        // Same rule applied to pasted text: '0.85' is allowed, while '0,85' cancels the paste.
        if (!pastedText.All(character => char.IsDigit(character) || character == '.'))
        {
            e.CancelCommand();
        }
    }

    /// <summary>
    /// 入力欄の取得時処理を実行する。
    /// </summary>
    /// <param name="textBox">対象は DemandFactorTextBox。</param>
    public void HandleDemandFactorGotFocus(TextBox textBox)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        // Keeps the text as it was on entry so NormalizeDemandFactor can pass it to the view
        // model; selecting everything lets new typing replace the whole value.
        PreviousDemandFactorText = textBox.Text;
        textBox.SelectAll();
    }

    /// <summary>
    /// 入力欄の取得時処理を実行する。
    /// </summary>
    /// <param name="textBox">対象は PowerFactorTextBox。</param>
    public void HandlePowerFactorGotFocus(TextBox textBox)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        // Same as the demand factor handler, feeding NormalizePowerFactor.
        PreviousPowerFactorText = textBox.Text;
        textBox.SelectAll();
    }

    /// <summary>
    /// 値を正規化してソースへ反映する。
    /// </summary>
    /// <param name="textBox">対象は EPS 名。</param>
    /// <param name="viewModel">EPS 名の検証ロジック。</param>
    public void NormalizeEpsName(TextBox textBox, EPSAutoModelingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        ArgumentNullException.ThrowIfNull(viewModel);

        // The normalized text goes to the control first and UpdateSource then pushes it into the
        // bound property; without a Text binding the control simply keeps the new text.
        textBox.Text = viewModel.NormalizeEpsName(textBox.Text);

        BindingExpression expression = textBox.GetBindingExpression(TextBox.TextProperty);
        expression?.UpdateSource();
    }

    /// <summary>
    /// 値を正規化してソースへ反映する。
    /// </summary>
    /// <param name="textBox">対象は系統名。</param>
    /// <param name="viewModel">系統名の検証ロジック。</param>
    public void NormalizeSystemName(TextBox textBox, EPSAutoModelingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        ArgumentNullException.ThrowIfNull(viewModel);

        // Same sequence as NormalizeEpsName, using the system-name normalizer.
        textBox.Text = viewModel.NormalizeSystemName(textBox.Text);

        BindingExpression expression = textBox.GetBindingExpression(TextBox.TextProperty);
        expression?.UpdateSource();
    }

    /// <summary>
    /// 値を正規化してソースへ反映し、ターゲットへも再反映する。
    /// </summary>
    /// <param name="textBox">対象は幅寸法や配線経路寸法。</param>
    /// <param name="viewModel">寸法欄の正規化と検証を担うロジック。</param>
    /// <remarks>
    /// 仕様書: 3.2 単位
    /// </remarks>
    public void NormalizePitch(TextBox textBox, EPSAutoModelingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        ArgumentNullException.ThrowIfNull(viewModel);

        // Unlike the other normalizers this one also calls UpdateTarget after UpdateSource, so the
        // box ends up showing whatever the bound property holds after the write, even if that
        // differs from the normalized text.
        textBox.Text = viewModel.NormalizePitchText(textBox.Text);

        BindingExpression expression = textBox.GetBindingExpression(TextBox.TextProperty);
        if (expression == null)
        {
            return;
        }

        expression.UpdateSource();
        expression.UpdateTarget();
    }

    /// <summary>
    /// 値を正規化してソースへ反映する。
    /// </summary>
    /// <param name="textBox">対象は DemandFactorTextBox。</param>
    /// <param name="viewModel">需要率の検証ロジック。</param>
    public void NormalizeDemandFactor(TextBox textBox, EPSAutoModelingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        ArgumentNullException.ThrowIfNull(viewModel);

        // If the GotFocus handler has not run for this field, the text kept from an earlier focus,
        // or the starting value, is passed instead.
        textBox.Text = viewModel.NormalizeDemandFactorText(textBox.Text, PreviousDemandFactorText);

        BindingExpression expression = textBox.GetBindingExpression(TextBox.TextProperty);
        expression?.UpdateSource();
    }

    /// <summary>
    /// 値を正規化してソースへ反映する。
    /// </summary>
    /// <param name="textBox">対象は PowerFactorTextBox。</param>
    /// <param name="viewModel">力率の検証ロジック。</param>
    public void NormalizePowerFactor(TextBox textBox, EPSAutoModelingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        ArgumentNullException.ThrowIfNull(viewModel);

        // Pairs with HandlePowerFactorGotFocus exactly as the demand factor methods pair.
        textBox.Text = viewModel.NormalizePowerFactorText(textBox.Text, PreviousPowerFactorText);

        BindingExpression expression = textBox.GetBindingExpression(TextBox.TextProperty);
        expression?.UpdateSource();
    }

    /// <summary>
    /// 更新処理を行う。
    /// </summary>
    /// <param name="dataGrids">対象 DataGrid。</param>
    /// <remarks>
    /// null の DataGrid は無視する。
    /// フォーカス解除は、DataGrid の未確定編集より後に行う。
    /// </remarks>
    public void CommitPendingGridEdits(params DataGrid[] dataGrids)
    {
        // Null entries in the array are skipped, but a null array throws.
        ArgumentNullException.ThrowIfNull(dataGrids);

        // First pass: for each grid, push the current cell's editors, then every ComboBox and
        // TextBox anywhere in its visual tree, into their sources while those controls still
        // exist.
        foreach (DataGrid dataGrid in dataGrids.Where(dataGrid => dataGrid != null))
        {
            UpdateCurrentCellSources(dataGrid!);
            UpdateEditableControlSources(dataGrid!);
        }

        // Focus is cleared once, between the two passes: after every grid's editor values reach
        // their sources and before any cell or row commit.
        Keyboard.ClearFocus();

        foreach (DataGrid dataGrid in dataGrids.Where(dataGrid => dataGrid != null))
        {
            // Commits the cell edit before the row edit, each asking to leave edit mode, so the
            // row commit comes after the cell value is committed.
            dataGrid!.CommitEdit(DataGridEditingUnit.Cell, true);
            dataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    /// <summary>
    /// ソースの状態を更新する。
    /// </summary>
    /// <param name="dataGrid">対象は左/右 DataGrid。</param>
    public void UpdateCurrentCellSources(DataGrid dataGrid)
    {
        ArgumentNullException.ThrowIfNull(dataGrid);

        // Without both a current column and a current item there is no cell to read.
        if (dataGrid.CurrentColumn == null || dataGrid.CurrentItem == null)
        {
            return;
        }

        // GetCellContent returns null when the cell has no generated content, for example when its
        // row is virtualized off screen.
        DependencyObject? cellContent = dataGrid.CurrentColumn.GetCellContent(dataGrid.CurrentItem);
        if (cellContent == null)
        {
            return;
        }

        UpdateEditableControlSources(cellContent);
    }

    /// <summary>
    /// ソースの状態を更新する。
    /// </summary>
    /// <param name="root">対象はセル内の編集コントロール。</param>
    public void UpdateEditableControlSources(DependencyObject root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // ComboBoxes push SelectedItem and TextBoxes push Text; other controls and other bound
        // properties are left alone, and controls with no binding on that property are skipped by
        // the null-conditional call.
        foreach (ComboBox comboBox in FindVisualChildren<ComboBox>(root))
        {
            BindingExpression expression = comboBox.GetBindingExpression(Selector.SelectedItemProperty);
            expression?.UpdateSource();
        }

        foreach (TextBox textBox in FindVisualChildren<TextBox>(root))
        {
            BindingExpression expression = textBox.GetBindingExpression(TextBox.TextProperty);
            expression?.UpdateSource();
        }
    }

    /// <summary>
    /// 必要なデータを検索して取得する。
    /// </summary>
    /// <typeparam name="TChild">対象コントロール。</typeparam>
    /// <param name="root">検索起点。</param>
    /// <returns>見つかった対象。</returns>
    private static IEnumerable<TChild> FindVisualChildren<TChild>(DependencyObject root)
        where TChild : DependencyObject
    {
        // Depth-first, pre-order walk that excludes the root: each child is yielded if it matches,
        // then its own descendants, before the next sibling, so matches nested inside a match are
        // returned too. The walk is lazy and reads the tree only as the caller enumerates.
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int childIndex = 0; childIndex < childCount; childIndex++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, childIndex);

            if (child is TChild matched)
            {
                yield return matched;
            }

            foreach (TChild descendant in FindVisualChildren<TChild>(child))
            {
                yield return descendant;
            }
        }
    }
}
