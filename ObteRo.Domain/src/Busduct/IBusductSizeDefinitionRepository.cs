using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Busduct;

/// <summary>
/// バスダクトのサイズ定義を取得するリポジトリ
/// </summary>
public interface IBusductSizeDefinitionRepository
{
    /// <summary>
    /// 型式・設置環境・材質・配線方式・定格電流のすべてが一致するサイズ定義を取得します。
    /// </summary>
    BusductSizeDefinitionValueObject FindDefinition(
        BusductModelValueObject model,
        BusductInstallationEnvironmentValueObject environment,
        MaterialValueObject material,
        WiringSystemValueObject wiringSystem,
        RatedCurrentValueObject ratedCurrent);
}
