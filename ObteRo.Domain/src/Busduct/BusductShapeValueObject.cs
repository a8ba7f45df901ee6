using ObteRo.Domain.Exception;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// バスダクト形状を扱う値オブジェクト。
/// </summary>
public sealed record BusductShapeValueObject
{
    /// <summary>
    /// バスダクト(HD)を判定するための文字列。パラメータの形状名文字列に含まれるかどうかで判定する。
    /// </summary>
    private const string BusductShapeCode = "HD";

    public BusductShapeEnum Value { get; }

    /// <summary>
    /// プロパティ Value に BusductShapeEnum を設定するコンストラクタ。
    /// Value が enum で定義された範囲外の場合は例外を投げる。
    /// </summary>
    public BusductShapeValueObject(BusductShapeEnum shape)
    {
        // Rejects integers cast to the enum that match no defined member.
        if (!Enum.IsDefined(typeof(BusductShapeEnum), shape))
        {
            throw new ArgumentOutOfRangeException(nameof(shape), "形状が定義されていません。");
        }

        Value = shape;
    }

    /// <summary>
    /// 形状名文字列からバスダクト判定を行うメソッド。
    /// パラメータの形状名文字列に「HD」が含まれていればバスダクトと見做す。 
    /// </summary>
    public static BusductShapeValueObject FromParameterText(string shapeText)
    {
        // Null, empty or whitespace-only text throws DomainException instead of falling back to
        // Other.
        if (string.IsNullOrWhiteSpace(shapeText))
        {
            throw new DomainException("バスダクト形状のパラメータが取得できませんでした。");
        }

        // Case-insensitive substring match, so text containing "hd" anywhere, such as "xHDy",
        // becomes Busduct and anything else becomes Other.
        BusductShapeEnum shape = shapeText.Trim().Contains(BusductShapeCode, StringComparison.OrdinalIgnoreCase)
            ? BusductShapeEnum.Busduct
            : BusductShapeEnum.Other;

        return new BusductShapeValueObject(shape);
    }

    /// <summary>
    /// BusductShape がバスダクトかどうかを判定するメソッド。
    /// </summary>
    /// <returns>
    /// 形状がバスダクト(Busduct = HD)なら「true」それ以外なら「false」
    /// </returns>
    public bool IsBusduct()
    {
        return Value == BusductShapeEnum.Busduct;
    }
}
