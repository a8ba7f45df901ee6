/*
 * Maps a component shape to the strategy that builds stretch connection points for it, creating a
 * new strategy object on every call. The upstream and downstream methods use the same shape
 * groups. They differ only in the isUpstream flag passed to the HZ, VZ and HLVL unit strategies,
 * while the joiner, PJ and fixed strategies take no direction.
 */
using ObteRo.Domain.StretchRouting;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Infrastructure.StretchRouting
{
    /// <summary>
    /// ストレッチ配線方処理のRevit対応
    /// </summary>
    public class StretchConnectionPointStrategyFactory : IStretchConnectionPointStrategyFactory
    {
        /// <summary>
        /// Only TE, FT, HL, VL, PJ, JOINT, HZ, HZU, VZ, VZU, LL, LL_H, HLVLUL, HLVLUR, HLVLL, HLVLR,
        /// Busduct, AssumeAsMainCompoTrunk and JB are handled;
        /// any other shape throws NotSupportedException.
        /// </summary>
        public IStretchConnectionPointStrategy GetUpstreamStrategy(
            ComponentShape shape
        )
        {
            // TE and FT share the HL/VL joiner strategy, and Busduct, AssumeAsMainCompoTrunk and
            // JB all get the fixed strategy, which records only the component's position.
            return shape switch
            {
                ComponentShape.TE
                    or ComponentShape.FT
                    or ComponentShape.HL
                    or ComponentShape.VL
                    => new StretchHLVLJoinerStrategy(),

                ComponentShape.PJ
                    or ComponentShape.JOINT
                    => new StretchPJStrategy(),

                ComponentShape.HZ
                    or ComponentShape.HZU
                    => new StretchHZStrategy(isUpstream: true),

                ComponentShape.VZ
                    or ComponentShape.VZU
                    => new StretchVZStrategy(isUpstream: true),

                ComponentShape.LL
                    or ComponentShape.LL_H
                    or ComponentShape.HLVLUL
                    or ComponentShape.HLVLUR
                    or ComponentShape.HLVLL
                    or ComponentShape.HLVLR
                    => new StretchHLVLUnitStrategy(isUpstream: true),

                ComponentShape.Busduct
                    or ComponentShape.AssumeAsMainCompoTrunk
                    or ComponentShape.JB
                    => new StretchFixedStrategy(),

                _ => throw new NotSupportedException($"Unsupported shape: {shape}")
            };
        }

        /// <summary>
        /// Mirrors GetUpstreamStrategy for the downstream side: the same groups and the same
        /// NotSupportedException for any other shape, with isUpstream false for the direction-aware
        /// strategies.
        /// </summary>
        public IStretchConnectionPointStrategy GetDownstreamStrategy(
            ComponentShape shape
        )
        {
            // Keep these cases in step with GetUpstreamStrategy, since a shape added to only one
            // method gets a strategy in that direction alone.
            return shape switch
            {
                ComponentShape.TE
                    or ComponentShape.FT
                    or ComponentShape.HL
                    or ComponentShape.VL
                    => new StretchHLVLJoinerStrategy(),

                ComponentShape.PJ 
                    or ComponentShape.JOINT
                    => new StretchPJStrategy(),

                ComponentShape.HZ
                    or ComponentShape.HZU
                    => new StretchHZStrategy(isUpstream: false),

                ComponentShape.VZ
                    or ComponentShape.VZU
                    => new StretchVZStrategy(isUpstream: false),

                ComponentShape.LL
                    or ComponentShape.LL_H   
                    or ComponentShape.HLVLUL
                    or ComponentShape.HLVLUR
                    or ComponentShape.HLVLL
                    or ComponentShape.HLVLR
                    => new StretchHLVLUnitStrategy(isUpstream: false),

                ComponentShape.Busduct
                    or ComponentShape.AssumeAsMainCompoTrunk
                    or ComponentShape.JB
                    => new StretchFixedStrategy(),

                _ => throw new NotSupportedException($"Unsupported shape: {shape}")
            };
        }
    }
}
