/*
 * Wraps a steel size string and rejects null, empty or whitespace-only text; the text is stored
 * untrimmed, so equality compares it exactly as passed.
 */
using System;

namespace ObteRo.Domain.SupportPart;

// SteelSizeValueObject
//
// 鋼材サイズを表す値オブジェクト。
// 空白値を受け取らない。
public sealed record SteelSizeValueObject
{
    public SteelSizeValueObject(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                "鋼材サイズは空白ではない必要があります。",
                nameof(value));
        }

        Value = value;
    }

    public string Value { get; }
}
