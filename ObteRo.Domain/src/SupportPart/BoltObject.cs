/*
 * Defines the bolt kinds of a support part as immutable entities: a shared base class holds the
 * bolt spec, and each sealed subclass adds the counts or geometry its mounting needs. Each
 * constructor forwards id and color to the support-part base, then rejects a null spec and any
 * negative count before assigning, so an object that exists already satisfies these checks.
 * Nothing can be changed after construction, as all properties are get-only.
 */
using ObteRo.Domain.Instance;
using System;

namespace ObteRo.Domain.SupportPart
{
    /// <summary>
    /// 支持材・ボルトのEntity
    /// </summary>
    public class BoltPartEntity : SupportPartEntity
    {
        /// <summary>
        /// ボルトのスペック
        /// </summary>
        public BoltSpecValueObject Spec { get; }

        /// <summary>
        /// The base constructor runs before this body, so any checks it makes on id and color
        /// happen before the spec null check.
        /// </summary>
        public BoltPartEntity(ElementIdValueObject id, RgbColorValueObject color, BoltSpecValueObject spec)
            : base(id, color)
        {
            ArgumentNullException.ThrowIfNull(spec);

            Spec = spec;
        }
    }

    /// <summary>
    /// ブラケットボルトのEntity
    /// </summary>
    public sealed class BracketBoltEntity : BoltPartEntity
    {
        /// <summary>
        /// 垂直側のボルト本数
        /// </summary>
        public int CountVerticalSide { get; }

        /// <summary>
        /// 水平側のボルト本数
        /// </summary>
        public int CountHorizontalSide { get; }

        public BracketBoltEntity(
            ElementIdValueObject id,
            RgbColorValueObject color,
            BoltSpecValueObject spec,
            int countVerticalSide,
            int countHorizontalSide)
            : base(id, color, spec)
        {
            // Zero is accepted on either side, and the two counts are not compared, so (3, 0) is
            // valid while (-1, 2) throws for the vertical side.
            if (countVerticalSide < 0)
                throw new ArgumentOutOfRangeException(nameof(countVerticalSide), "垂直側のボルト本数は0以上である必要があります。");

            if (countHorizontalSide < 0)
                throw new ArgumentOutOfRangeException(nameof(countHorizontalSide), "水平側のボルト本数は0以上である必要があります。");

            CountVerticalSide = countVerticalSide;
            CountHorizontalSide = countHorizontalSide;
        }
    }

    /// <summary>
    /// 遊動部ボルトのEntity
    /// </summary>
    public sealed class HangingBoltEntity : BoltPartEntity
    {
        /// <summary>
        /// There is no count argument: every hanging bolt reports Count as 2, whatever spec is
        /// passed.
        /// </summary>
        private const int FixedCount = 2;
        public HangingBoltEntity(
            ElementIdValueObject id,
            RgbColorValueObject color,
            BoltSpecValueObject spec)
            : base(id, color, spec)
        {
        }

        /// <summary>
        /// ボルト本数（固定値 2）
        /// </summary>
        public int Count { get; } = FixedCount;
    }

    /// <summary>
    /// 鋼製架台ボルト(ウェブ面垂直)のEntity
    /// </summary>
    public sealed class PostMountBoltEntity : BoltPartEntity
    {
        /// <summary>
        /// 合計本数
        /// </summary>
        public int TotalCount { get; }

        /// <summary>
        /// 片側の本数
        /// </summary>
        public int OneSideTotalCount { get; }

        public PostMountBoltEntity(
            ElementIdValueObject id,
            RgbColorValueObject color,
            BoltSpecValueObject spec,
            int totalCount,
            int oneSideTotalCount)
            : base(id, color, spec)
        {
            // Both counts are checked for sign before they are compared, so totalCount -1 fails on
            // totalCount itself; with totalCount 4, oneSideTotalCount 4 passes and 5 fails the
            // third check.
            if (totalCount < 0)
                throw new ArgumentOutOfRangeException(nameof(totalCount), "合計本数は0以上である必要があります。");

            if (oneSideTotalCount < 0)
                throw new ArgumentOutOfRangeException(nameof(oneSideTotalCount), "片側の本数は0以上である必要があります。");

            if (oneSideTotalCount > totalCount)
                throw new ArgumentOutOfRangeException(nameof(oneSideTotalCount), "片側の本数は合計本数以下である必要があります。");

            TotalCount = totalCount;
            OneSideTotalCount = oneSideTotalCount;
        }
    }

    /// <summary>
    /// 振れ止め部ボルトのEntity
    /// </summary>
    public sealed class StayBoltEntity : BoltPartEntity
    {
        /// <summary>
        /// ボルト本数
        /// </summary>
        public int Count { get; }

        /// <summary>
        /// The lengths and angle are only null-checked; their values are stored without any range
        /// check here.
        /// </summary>
        public LengthValueObject VerticalLength { get; }

        public LengthValueObject HorizontalLength { get; }

        public AngleValueObject AngleDeg { get; }


        public StayBoltEntity(
            ElementIdValueObject id,
            RgbColorValueObject color,
            BoltSpecValueObject spec,
            int count,
            LengthValueObject verticalLength,
            LengthValueObject horizontalLength,
            AngleValueObject angleDeg)
            : base(id, color, spec)
        {
            // 引数チェック
            ArgumentNullException.ThrowIfNull(verticalLength);
            ArgumentNullException.ThrowIfNull(horizontalLength);
            ArgumentNullException.ThrowIfNull(angleDeg);
            

            // The null checks run first, so a null length together with a negative count throws
            // ArgumentNullException rather than the range error.
            if (count < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "ボルト本数は0以上である必要があります。");

            Count = count;
            
            VerticalLength = verticalLength;
            HorizontalLength = horizontalLength;
            AngleDeg = angleDeg;
        }
    }

}
