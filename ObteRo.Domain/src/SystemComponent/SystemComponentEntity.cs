using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SystemComponent;

/// <summary>
/// 耐震システム構成部材
/// </summary>
public class SystemComponentEntity : IEquatable<SystemComponentEntity>
{
    /// <summary>
    /// インスタンス固有ID
    /// </summary>
    public ElementIdValueObject ElementId { get; }

    /// <summary>
    /// 自重(定格単位荷重)
    /// </summary>
    public UnitWeightValueObject UnitWeight { get; }

    /// <summary>
    /// 全長
    /// </summary>
    public double TotalLength { get; }

    /// <summary>
    /// 部材の色
    /// </summary>
    protected RgbColorValueObject ComponentColor { get; private set; }

    /// <summary>
    /// 耐震システム構成部材エンティティ
    /// </summary>
    /// <param name="id">部材ID</param>
    /// <param name="totalLength">全長</param>
    /// <param name="unitWeight">単位荷重</param>
    /// <param name="color">部材色</param>
    public SystemComponentEntity(
        ElementIdValueObject id,
        double totalLength,
        UnitWeightValueObject unitWeight,
        RgbColorValueObject color)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(unitWeight);
        ArgumentNullException.ThrowIfNull(color);

        // Total length must be finite and zero or more; zero is allowed.
        if (double.IsNaN(totalLength) || double.IsInfinity(totalLength))
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalLength), "全長は有限の値である必要があります。");
        }

        if (totalLength < 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(totalLength), "全長は0以上である必要があります。");
        }

        ElementId = id;
        TotalLength = totalLength;
        UnitWeight = unitWeight;
        ComponentColor = color;
    }

    /// <summary>
    /// 部材の色を変更する
    /// </summary>
    /// <param name="color">変更後の色</param>
    public void ChangeColor(RgbColorValueObject color)
    {
        ArgumentNullException.ThrowIfNull(color);
        // Color is the only state that can change after construction; ID, length and weight are
        // fixed.
        ComponentColor = color;
    }

    /// <summary>
    /// 引き渡されたBusductと同じ建築物のレベル上に存在するか比較する。
    /// </summary>
    /// <param name="busductEntity">比較対象Busduct</param>
    /// <returns>同一建築物であれば <see cref="true"/>、違っていれば <see cref="false"/></returns>
    public virtual bool IsOnSameLevelAs(
        SeismicBusductEntity busductEntity)
    {
        // The base version always returns false after the null check, so a subclass must override
        // it to report a match.
        ArgumentNullException.ThrowIfNull(busductEntity);

        return false;
    }

    /// <summary>
    /// システム耐震荷重の計算対象に含めるかどうかを判定する。
    /// </summary>
    /// <returns>計算対象に含める場合は <see cref="true"/>、含めない場合は <see cref="false"/></returns>
    public virtual bool ShouldBeIncludedInLoadCalculation()
    {
        // By default every part is included in the load calculation and counts toward support
        // span; subclasses override this to exclude parts.
        return true;
    }

    /// <summary>
    /// 配置方向から求める支持間隔最大値に考慮すべき有効な構成部材かどうかを判定する。
    /// </summary>
    /// <returns>支持間隔最大値の算定に考慮する場合は <see cref="true"/>、考慮しない場合は <see cref="false"/></returns>
    public virtual bool IsEffectiveForSupportSpan()
    {
        return true;
    }

    /// <summary>
    /// 同一IDかどうかの比較
    /// </summary>
    /// <param name="other">比較対象の構成部材</param>
    /// <returns>同一IDなら true、それ以外は false</returns>
    public bool Equals(SystemComponentEntity? other)
    {
        if (other is null)
        {
            return false;
        }

        // Equality and hash use only ElementId, so instances of different subclasses with the same
        // ID compare equal.
        return ElementId.Equals(other.ElementId);
    }

    /// <inheritdoc />
    public override bool Equals(object? obj)
    {
        return obj is SystemComponentEntity other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return ElementId.GetHashCode();
    }
}
