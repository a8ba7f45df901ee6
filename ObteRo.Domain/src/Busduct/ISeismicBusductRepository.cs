using ObteRo.Domain.Instance;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// 耐震検討用バスダクトのリポジトリ
/// </summary>
public interface ISeismicBusductRepository
{
    /// <summary>
    /// ElementIdで耐震バスダクトを取得します。見つからない場合はnull。
    /// </summary>
    SeismicBusductEntity? FindById(ElementIdValueObject id);
}
