/*
 * Returns the first candidate connector that belongs to a different owner than the source and
 * whose description is not judged a plugin box, or null when none qualifies. Callers pass selector
 * functions that read the owner id and description, so the same loop works for any connector type.
 */
using System;
using System.Collections.Generic;
using ObteRo.Domain.Connector;

namespace ObteRo.Infrastructure.Connector;

/// <summary>
/// 接続先コネクタ選択の共通処理。
/// 呼び出し側は Revit API の Connector 型をそのまま渡し、必要なプロパティを selector で取り出す。
/// </summary>
internal static class ConnectedConnectorSelectorService
{
    internal static TConnector? SelectFirstConnectedNonPluginBox<TConnector>(
        IEnumerable<TConnector> candidates,
        long sourceOwnerId,
        Func<TConnector, long> ownerIdSelector,
        Func<TConnector, string> descriptionSelector)
        where TConnector : class
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(ownerIdSelector);
        ArgumentNullException.ThrowIfNull(descriptionSelector);

        foreach (var candidate in candidates)
        {
            // Connectors on the source owner itself are skipped, so a returned connector always
            // sits on another element.
            if (ownerIdSelector(candidate) == sourceOwnerId)
            {
                continue;
            }

            var description = new ConnectorDescriptionValueObject(descriptionSelector(candidate));
            if (description.IsPluginBox())
            {
                continue;
            }

            return candidate;
        }

        return null;
    }
}
