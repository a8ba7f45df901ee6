/*
 * Rebuilds one uncategorized MEP component from a Revit family instance. FindById resolves the
 * element and takes its location point and the chosen connector's origin and axes. It then reads
 * the model, shape, symbol name, wiring system, material, rated current and rated voltage through
 * separate reader helpers and assembles them into an UncategorizedComponentEntity. A missing
 * element or connector gives null, while a missing wiring system, material, rated current or rated
 * voltage throws.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.UncategorizedComponent;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using ObteRo.Infrastructure.StructuralComponent;

namespace ObteRo.Infrastructure.UncategorizedComponent;

/// <summary>
/// UncategorizedComponentリポジトリの実装クラス
/// </summary>
public class UncategorizedComponentRepository : IUncategorizedComponentRepository
{
    /// <summary>
    /// Used only to resolve element ids in FindById.
    /// </summary>
    private readonly Document _document;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="document">Revitドキュメント</param>
    public UncategorizedComponentRepository(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        this._document = document;
    }

    /// <summary>
    /// 指定したIDのUncategorizedComponentを検索して返す
    /// </summary>
    /// <param name="id">ElementIdValueObject</param>
    /// <param name="connectorIndex">コネクタ番号</param>
    /// <returns>UncategorizedComponentEntity</returns>
    public UncategorizedComponentEntity? FindById(Domain.Instance.ElementIdValueObject id, int connectorIndex)
    {
        ArgumentNullException.ThrowIfNull(id);

        // ElementIdに変換
        ElementId revitId = RevitTypeConverter.ToElementId(id);

        // ElementIdからFamilyInstanceを直接取得

        if (this._document.GetElement(revitId) is not FamilyInstance instance)
        {
            // Also the result when the id refers to an element that is not a family instance.
            return null;
        }

        // 位置を取得
        var position = GeometryConverter.ToPositionValueObject(((LocationPoint)instance.Location).Point);

        // 指定されたコネクタ番号でコネクタエンティティを取得
        var connector = ConnectorRepository.GetConnectorById(instance, connectorIndex);
        // connectorIndex is matched against connector ids, so an id not on this instance gives
        // null; the earlier LocationPoint cast already requires a point-based instance and throws
        // InvalidCastException otherwise.
        if (connector == null)
        {
            return null;
        }

        // ConnectorEntityを作成（ID、位置、方向、X軸方向のみ）
        var connectorEntity = new ConnectorEntity(
            id, // FamilyInstanceのID（共通）
            connector.Id, // コネクタ番号
            GeometryConverter.ToPositionValueObject(connector.Origin),
            GeometryConverter.ToDirectionValueObject(connector.CoordinateSystem.BasisZ),
            GeometryConverter.ToDirectionValueObject(connector.CoordinateSystem.BasisX));

        // 必須プロパティを取得
        var componentModel = ComponentModelReader.GetComponentModelFromFamilyInstance(instance);
        // Model, shape and name are passed through unchecked; only the four values below are
        // mandatory.
        var componentShape = ComponentShapeReader.GetComponentShapeFromFamilyInstance(instance);
        var componentName = instance.Symbol.Name;
        var wiringSystem = WiringSystemReader.GetWiringSystemFromFamilyInstance(instance);
        var material = BusductMaterialReader.GetMaterialFromFamilyInstance(instance);
        var ratedCurrent = RatedCurrentReader.GetRatedCurrentFromFamilyInstance(instance);
        var ratedVoltage = RatedVoltageReader.GetRatedVoltageFromFamilyInstance(instance);

        // 配線方式・材質・定格電流のいずれかが取得できない場合は例外をスローする
        var resolvedWiringSystem = wiringSystem ?? throw new InvalidOperationException("配線方式パラメータが取得できません。");
        var resolvedMaterial = material ?? throw new InvalidOperationException("材質パラメータが取得できません。");
        var resolvedRatedCurrent = ratedCurrent ?? throw new InvalidOperationException("定格電流パラメータが取得できません。");

        // 定格電圧が取得できない場合も例外をスローする
        if (ratedVoltage == null)
        {
            // Voltage is checked last, so when several values are missing the message names the
            // first of wiring system, material and current.
            throw new InvalidOperationException("定格電圧パラメータが取得できません。");
        }

        // UncategorizedComponentEntityを作成
        var UncategorizedComponent = new UncategorizedComponentEntity(
            id,
            position,
            connectorEntity,
            componentModel,
            componentShape,
            componentName,
            resolvedWiringSystem,
            resolvedMaterial,
            resolvedRatedCurrent,
            ratedVoltage);

        // The entity carries the same id that was passed in, not one read back from Revit.
        return UncategorizedComponent;
    }
}
