/*
 * Wraps a connector's possibly null description text and recognizes the plug-in box marker.
 */
using System;

namespace ObteRo.Domain.Connector;

/// <summary>
/// コネクタの説明（Description）を表すValue Object。
/// </summary>
public sealed record ConnectorDescriptionValueObject
{
    /// <summary>プラグイン箱（分岐ボックス）用コネクタの説明</summary>
    private const string PluginBoxDescription = "PB";

    public string? Value { get; }

    public ConnectorDescriptionValueObject(string? value)
    {
        // Null is kept as it is, and IsPluginBox then returns false because string.Equals treats
        // null as different from the marker. The match itself ignores case.
        Value = value;
    }

    /// <summary>
    /// プラグイン箱（配線用）のコネクタかを判定する。
    /// </summary>
    public bool IsPluginBox() => string.Equals(Value, PluginBoxDescription, StringComparison.OrdinalIgnoreCase);
}
