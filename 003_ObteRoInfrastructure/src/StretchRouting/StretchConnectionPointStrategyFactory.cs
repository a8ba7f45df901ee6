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
        /// Only TE, FT, PJ, HZ, VZ, LL, LL_H, Busduct, AssumeAsMainCompoTrunk and JB are handled;
        /// any other shape throws NotSupportedException.
        /// </summary>
        public IStretchConnectionPointStrategy GetUpstreamStrategy(
            ComponentShape shape
        )
        {
            // HZ, VZ and the LL units get the direction passed in, while the other strategies are
            // the same both ways.
            return shape switch
            {
                ComponentShape.TE
                    or ComponentShape.FT
                    => new StretchHLVLJoinerStrategy(),

                ComponentShape.PJ
                    => new StretchPJStrategy(),

                ComponentShape.HZ
                    => new StretchHZStrategy(isUpstream: true),

                ComponentShape.VZ
                    => new StretchVZStrategy(isUpstream: true),

                ComponentShape.LL
                    or ComponentShape.LL_H
                    => new StretchHLVLUnitStrategy(isUpstream: true),

                ComponentShape.Busduct
                    or ComponentShape.AssumeAsMainCompoTrunk
                    or ComponentShape.JB
                    => new StretchFixedStrategy(),

                _ => throw new NotSupportedException($"Unsupported shape: {shape}")
            };
        }

        /// <summary>
        /// Must stay in step with the upstream mapping; only the direction flag differs.
        /// </summary>
        public IStretchConnectionPointStrategy GetDownstreamStrategy(
            ComponentShape shape
        )
        {
            return shape switch
            {
                ComponentShape.TE
                    or ComponentShape.FT
                    => new StretchHLVLJoinerStrategy(),

                ComponentShape.PJ 
                    => new StretchPJStrategy(),

                ComponentShape.HZ
                    => new StretchHZStrategy(isUpstream: false),

                ComponentShape.VZ
                    => new StretchVZStrategy(isUpstream: false),

                ComponentShape.LL
                    or ComponentShape.LL_H   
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
