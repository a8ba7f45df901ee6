/*
 * Window code-behind for the seismic support check. The constructor sets the view model as
 * DataContext, routes its RequestNotify messages to Revit TaskDialogs, and on Closed unsubscribes
 * and disposes the view model. Button handlers forward straight to view-model commands. The
 * remaining handlers keep controls in step with the view model: they fill the
 * installation-location combo text through a converter and commit text boxes on Enter. They limit
 * typed and pasted placement intervals to 4 integer and 2 decimal digits, select the first support
 * image on load, and record support-field choices in the view model by field label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.ViewModel.SeismicCheck;
using ObteRo.Domain.ProjectInfo;
using ObteRo.Domain.Support;
using ObteRo.Converters;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace ObteRo.View.SeismicCheck
{
    /// <summary>
    /// 指定された耐震支持構造を表示し、選択要素の情報を編集するための画面。
    /// </summary>
    public partial class SeismicCheckView : Window
    {
        #region 定数

        /// <summary>配管敷設間隔の整数部最大桁数。</summary>
        private const int PlacementIntervalMaxIntegerDigits = 4;
        /// <summary>配管敷設間隔の小数部最大桁数。</summary>
        private const int PlacementIntervalMaxDecimalPlaces = 2;

        #endregion

        #region プロパティ

        /// <summary>
        /// Every handler works through this one instance, whether passed in or created by the
        /// chained constructors. It is disposed when the window closes.
        /// </summary>
        private readonly SeismicCheckViewModel _viewModel;
        /// <summary>
        /// Called directly from code to build the combo box's display text, not through a binding.
        /// </summary>
        private readonly InstallationLocationDisplayConverter _installationLocationDisplayConverter = new InstallationLocationDisplayConverter();

        #endregion

        #region コンストラクタ

        /// <summary>
        /// 指定されたViewModelで耐震チェック画面を初期化します。
        /// </summary>
        /// <param name="viewModel">画面表示に使用するViewModel。</param>
        /// <exception cref="ArgumentNullException">viewModelがnullの場合にスローされます。</exception>
        public SeismicCheckView(SeismicCheckViewModel viewModel)
        {
            // viewModelがnullのため、処理を中断する
            if (viewModel is null)
            {
                // The two chained constructors always pass a newly created view model, so only a
                // direct caller can reach this throw.
                throw new global::System.ArgumentNullException(nameof(viewModel));
            }

            // 操作を反映するビューモデルを保持する
            _viewModel = viewModel;

            // XAMLで組み立てたRevit連動画面を表示する
            InitializeComponent();

            // 表示データの束縛先になる入力状態を割り当てる
            DataContext = _viewModel;

            // 画面で起きた変更や確認要求を、対象の処理へ受け渡す
            _viewModel.RequestNotify += OnRequestNotify;

            // Revitから画面を閉じたときに処理するための通知
            Closed += OnViewClosed;
        }

        /// <summary>
        /// 指定されたプロジェクトパラメータでViewModelを生成し、画面を初期化します。
        /// </summary>
        /// <param name="projectParameters">ViewModelへ渡す耐震関連のプロジェクトパラメータ。</param>
        public SeismicCheckView(SeismicProjectParameterValuesValueObject projectParameters) : this(new SeismicCheckViewModel(projectParameters))
        {
        }

        /// <summary>
        /// 既定のViewModelを生成し、画面を初期化します。
        /// </summary>
        public SeismicCheckView() : this(new SeismicCheckViewModel())
        {
        }

        #endregion

        #region メソッド

        /// <summary>
        /// 画面表示とRevit状態の初期化コマンドを発行します。
        /// </summary>
        /// <param name="selectedElementId">Revitで現在選択されている要素のID。</param>
        public void Initialize(int selectedElementId)
        {
            // Forwards the id as given, without checking it.
            _viewModel.Initialize(selectedElementId);
        }

        /// <summary>
        ///  オーナー情報を設定し、モードレスダイアログのRevitウィンドウ間の親子/前後関係を固定します。
        /// </summary>
        /// <param name="ownerHandle">オーナーとなるウィンドウのハンドル。</param>
        public void SetOwnerHandle(nint ownerHandle)
        {
            // A zero handle is ignored, and the window keeps whatever owner it already has.
            if (ownerHandle == nint.Zero) return;

            // Setting Owner ties this WPF window to the native window behind the handle. The
            // helper is not kept, because the assignment already takes effect on the window.
            var helper = new WindowInteropHelper(this) { Owner = ownerHandle };
        }

        // ViewModelが通知したメッセージをRevitダイアログで表示する。
        private void OnRequestNotify(string message, string title, MessageBoxImage icon)
        {
            // Question shares the information icon, and any other value, including None, shows no
            // icon. The dialog always has only an OK button.
            var taskDialog = new TaskDialog(title)
            {
                MainContent = message,
                MainIcon = icon switch
                {
                    MessageBoxImage.Information => TaskDialogIcon.TaskDialogIconInformation,
                    MessageBoxImage.Question => TaskDialogIcon.TaskDialogIconInformation,
                    MessageBoxImage.Warning => TaskDialogIcon.TaskDialogIconWarning,
                    MessageBoxImage.Error => TaskDialogIcon.TaskDialogIconError,
                    _ => TaskDialogIcon.TaskDialogIconNone
                },
                CommonButtons = TaskDialogCommonButtons.Ok
            };

            taskDialog.Show();
        }

        // Revit画面が閉じられたときにイベント登録を解除し、ビューモデルを破棄する。
        private void OnViewClosed(object? sender, EventArgs e)
        {
            // Unsubscribes before disposing, so the disposed view model holds no reference back to
            // this window. The handler then removes itself, so it runs once.
            _viewModel.RequestNotify -= OnRequestNotify;
            _viewModel.Dispose();
            Closed -= OnViewClosed;
        }

        private void OnPlaceSupportClick(object sender, RoutedEventArgs e)
        {
            _viewModel.PlaceSupport();
        }

        private void OnAdjustSupportRangeClick(object sender, RoutedEventArgs e)
        {
            _viewModel.AdjustSupportRange();
        }

        private void OnCombineSupportsClick(object sender, RoutedEventArgs e)
        {
            _viewModel.CombineSupports();
        }

        private void OnChangeSupportTypeClick(object sender, RoutedEventArgs e)
        {
            _viewModel.ChangeSupportType();
        }

        private void OnAdjustVerticalSteelLengthClick(object sender, RoutedEventArgs e)
        {
            _viewModel.AdjustVerticalSteelLength();
        }

        private void OnRecalculateClick(object sender, RoutedEventArgs e)
        {
            _viewModel.Recalculate();
        }

        private void OnInstallationLocationLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not ComboBox comboBox)
            {
                return;
            }

            // The same update runs on load and on selection change, so the text is right from the
            // start as well as after each change.
            UpdateInstallationLocationText(comboBox);
        }

        private void OnInstallationLocationSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox comboBox)
            {
                return;
            }

            UpdateInstallationLocationText(comboBox);
        }

        // 設置場所コンボボックスの値を、修正可能な表示テキストへ変換して反映する。
        private void UpdateInstallationLocationText(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is null)
            {
                // With no selection, the text is cleared rather than left showing an old value.
                comboBox.Text = string.Empty;
                return;
            }

            // The converter gets an empty parameter and the current culture. A result that is not
            // a string becomes empty text.
            var displayText = _installationLocationDisplayConverter.Convert(
                comboBox.SelectedItem,
                typeof(string),
                string.Empty,
                System.Globalization.CultureInfo.CurrentCulture);

            comboBox.Text = displayText as string ?? string.Empty;
        }

        // Enterキーが押されたとき、テキストボックスの編集値をバインド元へ反映する。
        private void OnEditableTextBoxKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Enter is handled; every other key passes through unchanged.
            if (e.Key != Key.Enter)
            {
                return;
            }

            if (sender is not TextBox textBox)
            {
                return;
            }

            // UpdateSource pushes the text to the source immediately, whatever the binding's
            // trigger. Marking the event handled stops Enter from being processed further.
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            e.Handled = true;
        }

        // 配管敷設間隔の入力途中テキストを整数4桁・小数2桁まで許可する。
        private void OnPlacementIntervalPreviewTextInput(object? sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Checks the text the box would hold after this input, not just the typed characters.
            // For example, "1234" with the caret at the end plus "5" gives "12345", whose integer
            // part is too long, so the key press is blocked.
            var candidateText = GetCandidateText(textBox, e.Text);
            if (!IsPlacementIntervalTextValid(candidateText))
            {
                e.Handled = true;
            }
        }

        // 配管敷設間隔に貼り付ける文字列が数値書式に収まる場合のみ貼り付けを継続する。
        private void OnPlacementIntervalPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            // Anything that is not text is never pasted.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var pastedText = e.SourceDataObject.GetData(DataFormats.Text) as string ?? string.Empty;
            // A paste that would break the number format is cancelled as a whole rather than cut
            // down to fit.
            var candidateText = GetCandidateText(textBox, pastedText);
            if (!IsPlacementIntervalTextValid(candidateText))
            {
                e.CancelCommand();
            }
        }

        // 入力・貼り付け後のテキストボックス内容を算出する。
        private string GetCandidateText(TextBox textBox, string newText)
        {
            var current = textBox.Text ?? string.Empty;
            // The selection is clamped to the current text length, so the Remove and Insert calls
            // stay in range.
            var selectionStart = Math.Min(textBox.SelectionStart, current.Length);
            var selectionLength = Math.Min(textBox.SelectionLength, current.Length - selectionStart);
            // The selected text is replaced by the new text. For example, "12.34" with "34"
            // selected (start 3, length 2) and new text "5" gives "12.5".
            return current.Remove(selectionStart, selectionLength).Insert(selectionStart, newText);
        }

        // 配管敷設間隔の文字列が数値として入力途中の正しい書式かを判定する。
        private bool IsPlacementIntervalTextValid(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Empty text is allowed, so the field can be cleared.
                return true;
            }

            // The separator comes from the current culture, so it may be "," rather than "." on
            // some systems.
            var decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            var unsignedText = text;
            // One leading minus is allowed, and a lone "-" counts as valid partial input.
            if (unsignedText.StartsWith("-", StringComparison.Ordinal))
            {
                unsignedText = unsignedText[1..];
            }

            if (string.IsNullOrEmpty(unsignedText))
            {
                return true;
            }

            var separatorIndex = unsignedText.IndexOf(decimalSeparator, StringComparison.Ordinal);
            // A second decimal separator makes the text invalid.
            if (separatorIndex >= 0 && unsignedText.LastIndexOf(decimalSeparator, StringComparison.Ordinal) != separatorIndex)
            {
                return false;
            }

            // Once the separator is removed, every character must be a digit. char.IsDigit accepts
            // any Unicode decimal digit, not only ASCII.
            var digitsOnlyText = unsignedText.Replace(decimalSeparator, string.Empty);
            for (var index = 0; index < digitsOnlyText.Length; index++)
            {
                if (!char.IsDigit(digitsOnlyText[index]))
                {
                    return false;
                }
            }

            // There is at most one separator at this point, so the split gives one or two parts.
            // For example, "1234.56" passes, while "1234.567" and "12345" fail, and "." passes
            // with empty parts.
            var parts = unsignedText.Split(new[] { decimalSeparator }, StringSplitOptions.None);
            var integerPart = parts.Length > 0 ? parts[0] : string.Empty;
            var decimalPart = parts.Length > 1 ? parts[1] : string.Empty;

            if (integerPart.Length > PlacementIntervalMaxIntegerDigits)
            {
                return false;
            }

            if (decimalPart.Length > PlacementIntervalMaxDecimalPlaces)
            {
                return false;
            }

            return true;
        }

        // 支持構造イメージ一覧が読み込まれた直後に、未選択の場合だけ先頭支持構造を選択して表示する。
        private void OnSupportImageListLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not ListBox listBox)
            {
                return;
            }

            // An existing selection is kept. Only an empty selection on a non-empty list is
            // replaced by the first item.
            if (listBox.SelectedItem is not null)
            {
                return;
            }

            if (listBox.Items.Count == 0)
            {
                return;
            }

            listBox.SelectedIndex = 0;
            // The chosen item is pushed to the binding source, so the view model sees the
            // selection made here.
            listBox.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
        }

        private void OnSupportFieldSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox comboBox)
            {
                return;
            }

            // Only string items are forwarded. The label comes from the combo's DataContext and
            // may be null.
            if (comboBox.SelectedItem is not string selectedValue)
            {
                return;
            }

            var fieldLabel = ResolveSupportFieldLabel(comboBox);
            _viewModel.UpdateSupportFieldSelection(fieldLabel, selectedValue);
        }

        private void OnSupportFieldComboLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not ComboBox comboBox)
            {
                return;
            }

            // Each combo's DataContext is expected to be a field definition; a combo with any
            // other DataContext is left untouched.
            if (comboBox.DataContext is not SupportStructureFieldDefinitionValueObject field)
            {
                return;
            }

            var fieldLabel = field.Label;
            string? selectedValue = null;
            // The value stored in the view model is kept if it is still one of the field's
            // options. Otherwise the first option is chosen and written back. With no options,
            // nothing is selected.
            if (_viewModel.SelectedSupportFieldOptions.TryGetValue(fieldLabel, out var currentValue) &&
                field.Options.Contains(currentValue))
            {
                selectedValue = currentValue;
            }
            else if (field.Options.Count > 0)
            {
                selectedValue = field.Options[0];
                _viewModel.UpdateSupportFieldSelection(fieldLabel, selectedValue);
            }

            // SelectedItem is set only when it differs, so a matching selection does not trigger
            // another SelectionChanged.
            if (selectedValue is not null && !Equals(comboBox.SelectedItem, selectedValue))
            {
                comboBox.SelectedItem = selectedValue;
            }
        }
        private static string? ResolveSupportFieldLabel(ComboBox comboBox)
        {
            // Returns null when the combo's DataContext is not a field definition.
            if (comboBox.DataContext is SupportStructureFieldDefinitionValueObject field)
            {
                return field.Label;
            }

            return null;
        }

        #endregion
    }
}
