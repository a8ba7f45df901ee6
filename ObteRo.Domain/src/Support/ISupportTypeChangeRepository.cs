/*
 * Takes the support id and the new structure selection, and returns nothing.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface ISupportTypeChangeRepository
{
    // 既存の支持部材を選択した支持部材種類に差し替える
    void ChangeType(
        ElementIdValueObject supportId,
        SupportStructureSelectionValueObject selection);
}
