/*
 * Computes a guideline end point from a start point and a clicked point in one of four ways. The
 * end can be the click itself, a set length toward the click, the click projected onto a guideline
 * direction, or a set length along that direction on the click's side. CalculateProjectedScale,
 * the signed length of start-to-click along a normalized direction, drives both the projection and
 * the choice of direction sign. Lengths arrive in millimetres and become model units by dividing
 * by UnitConstants.MmPerFt. The class holds no state.
 */
using System;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Geometry;

namespace ObteRo.Domain.Routing
{
    /// <summary>
    /// ガイドライン終点補完に関する純粋な幾何計算サービス。
    /// 
    /// UI、ViewModel、IInputService、IDialogService のような妥当性検証は持たず、
    /// Vector3 相当の値オブジェクトから終点座標だけを計算する。
    /// </summary>
    public class GuidelineEndPointDomainService
    {
        /// <summary>
        /// 終点候補位置の計測結果から終点座標を算出します。
        /// </summary>
        /// <param name="clickPoint">終点候補位置で計測した座標。非スナップ時は計測点、スナップ時はスナップ点。</param>
        /// <returns>ガイドライン終点座標。</returns>
        public PositionValueObject CalculateBySelectedPosition(PositionValueObject clickPoint)
        {
            ArgumentNullException.ThrowIfNull(clickPoint);

            // The same instance is returned unchanged.
            return clickPoint;
        }

        /// <summary>
        /// ガイドライン長を指定した終点座標を算出します。
        /// </summary>
        /// <param name="startPoint">終点補完の開始位置。</param>
        /// <param name="clickPoint">方向を確定するための終点候補方向。</param>
        /// <param name="routeLengthMm">開始位置-終点間距離 mm。</param>
        /// <returns>ガイドライン終点座標。</returns>
        public PositionValueObject CalculateBySpecifiedLength(
            PositionValueObject startPoint,
            PositionValueObject clickPoint,
            double routeLengthMm)
        {
            ArgumentNullException.ThrowIfNull(startPoint);
            ArgumentNullException.ThrowIfNull(clickPoint);

            // A zero or negative length means no length was given, so the clicked point is used as
            // is.
            if (routeLengthMm <= 0)
            {
                return clickPoint;
            }

            DirectionValueObject direction = startPoint.DirectionTo(clickPoint);
            // Example: a 1000 mm length moves 1000 / MmPerFt model units from the start toward the
            // click.
            double extensionScale = routeLengthMm / UnitConstants.MmPerFt;

            // 正規化済みベクトルへ指定長分だけ加算し、方向を保ったまま終点を作る
            return startPoint.MoveInDirection(direction, extensionScale);
        }

        /// <summary>
        /// ガイドライン方向を指定したガイドライン終点座標を算出します。
        /// </summary>
        /// <param name="startPoint">終点補完の開始位置。</param>
        /// <param name="clickPoint">方向符号を決めるための終点候補方向。</param>
        /// <param name="guidelineDirection">対象ガイドラインの方向。</param>
        /// <returns>ガイドライン終点座標。</returns>
        public PositionValueObject CalculateByGuidelineDirection(
            PositionValueObject startPoint,
            PositionValueObject clickPoint,
            DirectionValueObject guidelineDirection)
        {
            ArgumentNullException.ThrowIfNull(startPoint);
            ArgumentNullException.ThrowIfNull(clickPoint);
            ArgumentNullException.ThrowIfNull(guidelineDirection);

            // Example: start (0,0,0), click (3,4,0) and direction (2,0,0) give scale 3 and end
            // (3,0,0). A click at (-3,4,0) gives scale -3 and end (-3,0,0), behind the given
            // direction.
            DirectionValueObject normalizedDirection = guidelineDirection.Normalize();
            double scale = CalculateProjectedScale(startPoint, clickPoint, normalizedDirection);

            // 開始位置を基準に、ガイドライン方向へ投影距離分だけ移動する
            return startPoint.MoveInDirection(normalizedDirection, scale);
        }

        /// <summary>
        /// ガイドライン方向と指定距離を使ってガイドライン終点座標を算出します。
        /// </summary>
        /// <param name="startPoint">終点補完の開始位置。</param>
        /// <param name="clickPoint">方向符号を決めるための終点候補方向。</param>
        /// <param name="guidelineDirection">対象ガイドラインの方向。</param>
        /// <param name="routeLengthMm">開始位置-終点間距離 mm。</param>
        /// <returns>ガイドライン終点座標。</returns>
        public PositionValueObject CalculateByGuidelineDirectionAndSpecifiedLength(
            PositionValueObject startPoint,
            PositionValueObject clickPoint,
            DirectionValueObject guidelineDirection,
            double routeLengthMm)
        {
            ArgumentNullException.ThrowIfNull(startPoint);
            ArgumentNullException.ThrowIfNull(clickPoint);
            ArgumentNullException.ThrowIfNull(guidelineDirection);

            DirectionValueObject signedDirection = guidelineDirection.Normalize();
            // The direction is flipped so that it points to the click's side; a scale of exactly 0
            // keeps the given sign.
            if (CalculateProjectedScale(startPoint, clickPoint, signedDirection) < 0)
            {
                signedDirection = signedDirection.Negate();
            }

            if (routeLengthMm <= 0)
            {
                // Passing the flipped direction gives the same point as the unflipped one, because
                // the projected scale changes sign along with it.
                return CalculateByGuidelineDirection(startPoint, clickPoint, signedDirection);
            }

            double extensionScale = routeLengthMm / UnitConstants.MmPerFt;

            return startPoint.MoveInDirection(signedDirection, extensionScale);
        }

        /// <summary>
        /// ガイドライン方向の符号を解決します。
        /// </summary>
        /// <param name="startPoint">終点補完の開始位置。</param>
        /// <param name="clickPoint">方向符号を決めるための終点候補方向。</param>
        /// <param name="guidelineDirection">対象ガイドラインの方向。</param>
        /// <returns>解決済みのガイドライン方向。</returns>
        public DirectionValueObject ResolveSignedGuidelineDirection(
            PositionValueObject startPoint,
            PositionValueObject clickPoint,
            DirectionValueObject guidelineDirection)
        {
            ArgumentNullException.ThrowIfNull(startPoint);
            ArgumentNullException.ThrowIfNull(clickPoint);
            ArgumentNullException.ThrowIfNull(guidelineDirection);

            DirectionValueObject normalized = guidelineDirection.Normalize();
            double scale = CalculateProjectedScale(startPoint, clickPoint, normalized);

            // A click exactly perpendicular to the guideline gives 0 and keeps the direction as
            // given.
            return scale < 0 ? normalized.Negate() : normalized;
        }

        /// <summary>
        /// 開始位置から終点候補位置へのベクトルを、指定方向へ投影した距離を求めます。
        /// </summary>
        private static double CalculateProjectedScale(
            PositionValueObject startPoint,
            PositionValueObject clickPoint,
            DirectionValueObject direction)
        {
            // This is the dot product of (click − start) with direction. It is a true signed
            // distance only for a unit direction, which every caller here passes after Normalize.
            return ((clickPoint.X - startPoint.X) * direction.X)
                + ((clickPoint.Y - startPoint.Y) * direction.Y)
                + ((clickPoint.Z - startPoint.Z) * direction.Z);
        }
    }
}
