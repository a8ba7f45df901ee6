/*
 * Saves one support entity by handing it, together with the structure selection, to the placement
 * repository and returning the element id of the placed instance. The entity must already carry a
 * ComponentId and a PlacementPoint, and an empty placement result throws.
 */
using System;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;

namespace ObteRo.Infrastructure.Support
{
    public sealed class SupportRepository : ISupportRepository
    {
        private readonly ISupportPlacementRepository _placementRepository;

        public SupportRepository(ISupportPlacementRepository placementRepository)
        {
            ArgumentNullException.ThrowIfNull(placementRepository);
            _placementRepository = placementRepository;
        }

        public ElementIdValueObject Save(
            SupportEntity support,
            SupportStructureSelectionValueObject selection)
        {
            ArgumentNullException.ThrowIfNull(support);
            ArgumentNullException.ThrowIfNull(selection);

            // Placement needs both a target component and a point, so an entity missing either is
            // rejected before anything is placed.
            if (support.ComponentId == null || support.PlacementPoint == null)
            {
                throw new InvalidOperationException("配置前の支持材エンティティに配置先情報がありません。");
            }

            // The single entity is wrapped in a one-element array; only the first returned id is
            // used.
            var placedIds = _placementRepository.PlaceSupports(selection, new[] { support });
            if (placedIds.Count == 0)
            {
                throw new InvalidOperationException("支持材の配置に失敗しました。要素IDを取得できませんでした。");
            }

            return placedIds[0];
        }
    }
}
