/*
 * Maps a ConnectorBaseType to a new IStretchStrategy, with one mapping for the upstream end of a
 * stretched structure and one for the downstream end. Both tables assign the same strategy class
 * to each type. They differ only in the isUpstream flag given to the HZ, VZ and HLVLL/HLVLR
 * strategies, which sets the order of their two path points. Any type outside the listed cases
 * throws NotSupportedException.
 */
using System;
using static ObteRo.Models.StructuralComponent.ConnectorBase;

namespace ObteRo.Models.Routing.Stretch
{
    internal static class StretchStrategyFactory
    {
        /// <summary>
        /// 対象構造物の上流のストレッチ方法を取得します
        /// </summary>
        public static IStretchStrategy GetUpstreamStrategy(ConnectorBaseType type)
        {
            // HL and VL share the joiner strategy, while HLVLL and HLVLR share the unit strategy.
            // Every call returns a new instance.
            return type switch
            {
                ConnectorBaseType.HL or ConnectorBaseType.VL => new StretchHLVLJoinerStrategy(),
                ConnectorBaseType.PJ => new StretchPJStrategy(),
                ConnectorBaseType.HZ => new StretchHZStrategy(true),
                ConnectorBaseType.VZ => new StretchVZStrategy(true),
                ConnectorBaseType.HLVLL or ConnectorBaseType.HLVLR => new StretchHLVLUnitStrategy(true),
                ConnectorBaseType.TERMINAL or ConnectorBaseType.OTHER => new StretchFixedStrategy(),
                _ => throw new NotSupportedException($"Unsupported ConnectorBaseType: {type}")
            };
        }

        /// <summary>
        /// 対象構造物の下流のストレッチ方法を取得します
        /// </summary>
        public static IStretchStrategy GetDownstreamStrategy(ConnectorBaseType type)
        {
            // Same table as GetUpstreamStrategy but with isUpstream false, so unit strategies
            // append the intercept point before the start-or-end point.
            return type switch
            {
                ConnectorBaseType.HL or ConnectorBaseType.VL => new StretchHLVLJoinerStrategy(),
                ConnectorBaseType.PJ => new StretchPJStrategy(),
                ConnectorBaseType.HZ => new StretchHZStrategy(false),
                ConnectorBaseType.VZ => new StretchVZStrategy(false),
                ConnectorBaseType.HLVLL or ConnectorBaseType.HLVLR => new StretchHLVLUnitStrategy(false),
                ConnectorBaseType.TERMINAL or ConnectorBaseType.OTHER => new StretchFixedStrategy(),
                _ => throw new NotSupportedException($"Unsupported ConnectorBaseType: {type}")
            };
        }
    }
}
