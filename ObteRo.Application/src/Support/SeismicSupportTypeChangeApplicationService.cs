/*
 * Runs a repeated pick-and-change loop in which each pass lets the user pick a support within the
 * scope components and changes its type to the current structure selection. The selection starts
 * from the given initial value. Before each change, the definition and field options are fetched
 * again through the provider delegates, and a new selection is built from them only when their
 * signature differs from the last accepted one. The loop ends when cancellation is requested or
 * the selector returns null.
 */
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

/// <summary>
/// 地震時配管等クランプ支持材種変更のユースケースを実装したクラス
/// </summary>
public sealed class SeismicSupportTypeChangeApplicationService
{
    private readonly ISupportTypeChangeSelector _selector;
    private readonly ISupportTypeChangeRepository _repository;

    /// <summary>
    /// 支持材選択処理とRevit反映処理の依存関係を指定して支持材種変更ユースケースを生成する
    /// </summary>
    public SeismicSupportTypeChangeApplicationService(
        ISupportTypeChangeSelector selector,
        ISupportTypeChangeRepository repository)
    {
        ArgumentNullException.ThrowIfNull(selector);
        ArgumentNullException.ThrowIfNull(repository);

        _selector = selector;
        _repository = repository;
    }

    /// <summary>
    /// 支持材の連続選択条件確認からセッション状態確認と支持材系の見つからない状態での正常終了確認までの支持材種変更ループを実行する
    /// </summary>
    public void ExecuteTypeChangeLoop(
        IReadOnlyCollection<ElementIdValueObject> scopeComponentIds,
        SupportStructureSelectionValueObject initialSelection,
        Func<SupportStructureDefinitionValueObject> supportDefinitionProvider,
        Func<IReadOnlyDictionary<string, string>> selectedFieldOptionsProvider,
        Action<string> notifyValidationMessage,
        Action? onStepCompleted = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scopeComponentIds);
        ArgumentNullException.ThrowIfNull(initialSelection);
        ArgumentNullException.ThrowIfNull(supportDefinitionProvider);
        ArgumentNullException.ThrowIfNull(selectedFieldOptionsProvider);
        ArgumentNullException.ThrowIfNull(notifyValidationMessage);

        var selection = initialSelection;
        // The starting signature comes from the providers, not from initialSelection, so the first
        // pick rebuilds the selection only if the options changed after the loop was entered.
        var selectionSignature = SupportStructureSelectionHelper.BuildSelectionSignature(
            supportDefinitionProvider(),
            selectedFieldOptionsProvider());

        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            // 支持材選択
            var support = _selector.PickSupportForTypeChange(scopeComponentIds);
            if (support == null)
                return;

            var latestDefinition = supportDefinitionProvider();
            var latestFieldOptions = selectedFieldOptionsProvider();
            var latestSelectionSignature = SupportStructureSelectionHelper.BuildSelectionSignature(
                latestDefinition,
                latestFieldOptions);
            // A null definition gives an empty signature. If the stored signature is not empty,
            // the null check below throws ArgumentNullException, which is an ArgumentException.
            // The message is then shown, the picked support is left unchanged, and the old
            // selection and signature are kept, so the next pick tries the rebuild again.
            if (!string.Equals(latestSelectionSignature, selectionSignature, StringComparison.Ordinal))
            {
                try
                {
                    ArgumentNullException.ThrowIfNull(latestDefinition);
                    selection = SupportStructureSelectionValueObject.CreateFromDefinition(
                        latestDefinition,
                        latestFieldOptions);
                    selectionSignature = latestSelectionSignature;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
                {
                    notifyValidationMessage(ex.Message);
                    continue;
                }
            }

            // 支持材の種別変更
            _repository.ChangeType(support, selection);
            onStepCompleted?.Invoke();
        }

    }
}
