/*
 * A single structure selection applies to the whole list of supports being placed.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Support;

public interface ISupportPlacementRepository
{
    // 支持部材を新規配置し、配置された要素の ElementId 一覧を返す
    IReadOnlyList<ElementIdValueObject> PlaceSupports(SupportStructureSelectionValueObject selection, IReadOnlyList<SupportEntity> supports);
}
