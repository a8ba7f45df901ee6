/*
 * Sums a non-empty list of member weights into one total that must be finite and strictly
 * positive.
 */
using System;
using System.Collections.Generic;

namespace ObteRo.Domain.Instance;

/// <summary>
/// 部材Memberの重量一覧を合計した重量を表すValue Object。
/// </summary>
public sealed record TotalWeightValueObject
{
    /// <summary>合計重量（kgf）</summary>
    public double Value { get; }

    /// <summary>
    /// TotalWeightValueObjectの新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="memberWeights">部材Memberの重量一覧</param>
    public TotalWeightValueObject(IReadOnlyList<WeightValueObject> memberWeights)
    {
        ArgumentNullException.ThrowIfNull(memberWeights);

        if (memberWeights.Count == 0)
        {
            throw new ArgumentException("部材重量一覧は1件以上である必要があります。", nameof(memberWeights));
        }

        var totalValue = 0.0;
        // Each element is null-checked inside the loop, so a null entry throws even after earlier
        // entries have been added.
        for (var i = 0; i < memberWeights.Count; i++)
        {
            var memberWeight = memberWeights[i];
            ArgumentNullException.ThrowIfNull(memberWeight);
            totalValue += memberWeight.Value;
        }

        // Each weight is finite and positive when constructed, but adding many large values can
        // still overflow to infinity, which this check rejects.
        if (double.IsNaN(totalValue) || double.IsInfinity(totalValue))
        {
            throw new ArgumentOutOfRangeException(nameof(memberWeights), "合計重量は有限の値である必要があります。");
        }

        if (totalValue <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(memberWeights), "合計重量は0より大きい必要があります。");
        }

        Value = totalValue;
    }
}
