/*
 * Wraps a Revit document so connectors on family instances can be read and joined through domain
 * ConnectorEntity values. Every lookup resolves an element id to a FamilyInstance, filters its
 * connectors with GetValidConnectors so plugin-box connectors are dropped, and converts the chosen
 * connector's origin, BasisZ and BasisX through GeometryConverter. A ConnectorEntity stores the
 * owner id plus the Revit Connector.Id, and GetRevitConnectorFromEntity reverses that by searching
 * the owner's connector manager for the same id. Connect is the only member that changes the
 * model. The static helpers need only a FamilyInstance and return direction lists or layout
 * vectors for callers outside the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Geometry;
using Document = Autodesk.Revit.DB.Document;

namespace ObteRo.Infrastructure.Connector
{
    using Connector = Autodesk.Revit.DB.Connector;

    /// <summary>
    /// コネクタ操作のリポジトリ実装
    /// </summary>
    public class ConnectorRepository : IConnectorRepository
    {
        /// <summary>
        /// Every instance lookup and both Regenerate calls go through this document, so entities
        /// handed to this repository must belong to it.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _document;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="document">Revit SDK Document</param>
        public ConnectorRepository(Autodesk.Revit.DB.Document document)
        {
            // Rejected here so that no later GetElement call can run against a null document.
            ArgumentNullException.ThrowIfNull(document);
            _document = document;
        }

        /// <summary>
        /// 2つのコネクタを接続します。
        /// </summary>
        /// <remarks>
        /// <para>
        /// Infrastructure層の責務:
        /// - Revit SDK API（Connector、ConnectorManager、ConnectTo等）を直接使用
        /// - Domain層ValueObjectの責務:
        ///   * 値の検証
        ///   * 値の取得（.Value プロパティ）
        /// - Domain層EntityメソッドIDコネクタインスタンスの取得
        /// - 接続は永続的（トランザクション内で実行）
        /// </para>
        /// </remarks>
        public void Connect(ConnectorEntity source, ConnectorEntity target)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(target);

            // Revit SDK Document.Regenerate()を呼び出し

            _document.Regenerate();

            // Revit SDK Connector Manager
            var sourceConnector = GetRevitConnectorFromEntity(source);
            // Both connectors are looked up again from their owner ids, so entities built before
            // an earlier connect or edit still resolve to the live Revit objects.
            var targetConnector = GetRevitConnectorFromEntity(target);

            // A null result covers two cases: the owner id no longer names a FamilyInstance, or
            // the owner has no connector with the stored Index.
            if (sourceConnector == null)
            {
                throw new System.InvalidOperationException("接続元コネクタが見つかりません。");
            }

            if (targetConnector == null)
            {
                throw new System.InvalidOperationException("接続先コネクタが見つかりません。");
            }

            // Revit SDK Connector.IsValidObject, Connector.ConnectTo
            if (!sourceConnector.IsValidObject || !targetConnector.IsValidObject)
            {
                // A connector that is found can still be invalid, for example after its element
                // was deleted, and calling ConnectTo on it would fail inside Revit.
                throw new System.InvalidOperationException("無効なコネクタです。");
            }

            // Revit only allows model changes inside an open transaction, so the caller must start
            // one before calling Connect.
            sourceConnector.ConnectTo(targetConnector);
            // Regenerating after ConnectTo makes the new connection visible to later reads in the
            // same transaction, such as IsConnected or AllRefs.
            _document.Regenerate();
        }

        /// <summary>
        /// 指定したポイントに最も近いコネクタを取得します。
        /// </summary>
        /// <remarks>
        /// <para>
        /// Infrastructure層の責務:
        /// - Revit SDK API（FamilyInstance、Connector、DistanceTo等）を直接使用
        /// - Domain層ValueObjectの責務:
        ///   * ElementIdValueObject.Value、PositionValueObject.ToXYZ()の取得
        /// - Repository.GetValidConnectors()で検証済みコネクタを使用
        /// </para>
        /// </remarks>
        public ConnectorEntity? GetNearestConnector(ElementIdValueObject elementId, PositionValueObject selectedPoint)
        {
            ArgumentNullException.ThrowIfNull(elementId);
            ArgumentNullException.ThrowIfNull(selectedPoint);

            // ValueObjectから値を取得
            ElementId revitElementId = elementId.ToElementId();

            // Revit SDK Document.GetElement()
            if (_document.GetElement(revitElementId) is not FamilyInstance familyInstance)
            {
                // Elements that are not family instances have no MEPModel connector manager to
                // search, so they yield no connector.
                return null;
            }

            // Distances below are measured in whatever units ToXYZ produces, and they are compared
            // to Connector.Origin in the same space.
            XYZ xyzPoint = selectedPoint.ToXYZ();

            // Repository内部メソッドと.NET LINQ OrderBy()、DistanceTo()を使用
            var nearestConnector = GetValidConnectors(familyInstance)
                .Where(connector => !connector.IsConnected)
                .OrderBy(connector => connector.Origin.DistanceTo(xyzPoint))
                .FirstOrDefault();

            // GeometryConverter.ToPositionValueObject()、GeometryConverter.ToDirectionValueObject()変換メソッド使用
            return nearestConnector == null
                ? null
                : new ConnectorEntity(
                    elementId,
                    nearestConnector.Id,
                    GeometryConverter.ToPositionValueObject(nearestConnector.Origin),
                    GeometryConverter.ToDirectionValueObject(nearestConnector.CoordinateSystem.BasisZ),
                    GeometryConverter.ToDirectionValueObject(nearestConnector.CoordinateSystem.BasisX));
        }

        /// <summary>
        /// プライマリコネクタとセカンダリコネクタの両方を取得します。
        /// </summary>
        /// <remarks>
        /// <para>
        /// Infrastructure層の責務:
        /// - Revit SDK API（FamilyInstance、ElementId、Element等）を直接使用
        /// - Domain層ValueObjectの責務:
        ///   * ElementIdValueObject.ToElementId()の取得
        /// - Repository内部メソッドGetValidConnectors()、GetMEPConnectorInfo()
        /// - GeometryConverter.ToPositionValueObject()、ToDirectionValueObject()変換メソッド使用
        /// </para>
        /// </remarks>
        public (ConnectorEntity primary, ConnectorEntity secondary)? GetPrimaryAndSecondaryConnectors(ElementIdValueObject elementId)
        {
            // The owner of both returned entities is this same elementId, because both connectors
            // come from one instance.
            ArgumentNullException.ThrowIfNull(elementId);

            // ValueObjectから値を取得
            ElementId revitElementId = elementId.ToElementId();

            // Revit SDK Element Retrieval
            if (_document.GetElement(revitElementId) is not FamilyInstance familyInstance)
            {
                return null;
            }

            // Revit SDK Connector Selection
            var validConnectors = GetValidConnectors(familyInstance);
            // The result is null when the element is not a FamilyInstance or when no valid
            // connector is primary, as with GetPrimaryConnector.
            var primaryConnector = validConnectors.FirstOrDefault(c => c.GetMEPConnectorInfo().IsPrimary);
            // Without a primary connector no pair is returned, even if non-primary connectors
            // exist.
            if (primaryConnector == null)
            {
                return null;
            }
            // When the instance has only one valid connector, or every valid one is primary,
            // secondary falls back to the primary and both tuple items describe the same
            // connector. validConnectors is lazy, so this second search walks the connector set
            // again.
            var secondaryConnector = validConnectors.FirstOrDefault(c => !c.GetMEPConnectorInfo().IsPrimary) ?? primaryConnector;

            // GeometryConverter conversion
            var primary = new ConnectorEntity(
                elementId,
                primaryConnector.Id,
                GeometryConverter.ToPositionValueObject(primaryConnector.Origin),
                GeometryConverter.ToDirectionValueObject(primaryConnector.CoordinateSystem.BasisZ),
                GeometryConverter.ToDirectionValueObject(primaryConnector.CoordinateSystem.BasisX));

            // Built the same way as primary, so the two entities differ only in Id, origin and
            // axes.
            var secondary = new ConnectorEntity(
                elementId,
                secondaryConnector.Id,
                GeometryConverter.ToPositionValueObject(secondaryConnector.Origin),
                GeometryConverter.ToDirectionValueObject(secondaryConnector.CoordinateSystem.BasisZ),
                GeometryConverter.ToDirectionValueObject(secondaryConnector.CoordinateSystem.BasisX));

            // A caller that needs two separate connectors must compare primary.Index with
            // secondary.Index, because of the fallback above.
            return (primary, secondary);
        }

        /// <summary>
        /// 指定したコネクタに接続されているコネクタを取得します。
        /// </summary>
        /// <remarks>
        /// <para>
        /// Infrastructure層の責務:
        /// - Revit SDK API（Connector、ConnectedConnectorSelectorService等）を直接使用
        /// - Domain層ValueObjectの責務:
        ///   * ConnectorEntity.OwnerId.ToElementId()の取得
        ///   * ConnectorEntity.Index、AllRefsとOwner.Id.Valueの取得
        /// - ConnectedConnectorSelectorService.SelectFirstConnectedNonPluginBox()
        /// </para>
        /// </remarks>
        public ConnectorEntity? GetConnectedConnector(ConnectorEntity connector)
        {
            // Only the owner id and Index of the argument are used, and its stored geometry is
            // ignored.
            ArgumentNullException.ThrowIfNull(connector);

            // ValueObjectから値を取得
            ElementId ownerElementId = connector.OwnerId.ToElementId();

            // Revit SDK Element Retrieval
            if (_document.GetElement(ownerElementId) is not FamilyInstance familyInstance)
            {
                return null;
            }

            // Revit SDK ConnectorManager.Connectors、Connector.Id取得
            var sourceConnector = GetConnectorById(familyInstance, connector.Index);
            // An Index that no longer matches any connector on the owner gives null rather than an
            // exception.
            if (sourceConnector == null)
            {
                return null;
            }

            // Repository内部メソッドConnectedConnectorSelectorService.SelectFirstConnectedNonPluginBox()使用
            var firstConnectedConnector = ConnectedConnectorSelectorService.SelectFirstConnectedNonPluginBox(
                sourceConnector.AllRefs.Cast<Connector>(),
                sourceConnector.Owner.Id.Value,
                refConn => refConn.Owner.Id.Value,
                refConn => refConn.Description
            );

            // Null here means the selector found no acceptable partner among AllRefs. The selector
            // receives the owner id and accessors for owner id and description, and its filtering
            // rules live in that service.
            if (firstConnectedConnector == null)
            {
                return null;
            }

            // GeometryConverter変換メソッド使用
            return new ConnectorEntity(
                new ElementIdValueObject(firstConnectedConnector.Owner.Id.Value),
                firstConnectedConnector.Id,
                GeometryConverter.ToPositionValueObject(firstConnectedConnector.Origin),
                GeometryConverter.ToDirectionValueObject(firstConnectedConnector.CoordinateSystem.BasisZ),
                GeometryConverter.ToDirectionValueObject(firstConnectedConnector.CoordinateSystem.BasisX));
        }

        /// <summary>
        /// Primaryコネクタを取得します。
        /// </summary>
        /// <remarks>
        /// <para>
        /// Infrastructure層の責務:
        /// - Revit SDK API（FamilyInstance、ElementId、Element等）を直接使用
        /// - Domain層ValueObjectの責務:
        ///   * ElementIdValueObject.ToElementId()の取得
        /// - Repository内部メソッドGetValidConnectors()、GetMEPConnectorInfo()
        /// - GeometryConverter.ToPositionValueObject()、ToDirectionValueObject()変換メソッド使用
        /// </para>
        /// </remarks>
        public ConnectorEntity? GetPrimaryConnector(ElementIdValueObject elementId)
        {
            // Uses the same primary selection as GetPrimaryAndSecondaryConnectors, but returns
            // only that connector, with no fallback.
            ArgumentNullException.ThrowIfNull(elementId);

            // ValueObjectから値を取得
            ElementId revitElementId = elementId.ToElementId();

            // Revit SDK Element Retrieval
            if (_document.GetElement(revitElementId) is not FamilyInstance familyInstance)
            {
                return null;
            }

            // Revit SDK Connector Selection
            var primaryConnector = GetValidConnectors(familyInstance)
                .FirstOrDefault(c => c.GetMEPConnectorInfo().IsPrimary);

            // Instances whose valid connectors all report IsPrimary false return null here.
            if (primaryConnector == null)
            {
                return null;
            }

            // GeometryConverter conversion
            return new ConnectorEntity(
                elementId,
                primaryConnector.Id,
                GeometryConverter.ToPositionValueObject(primaryConnector.Origin),
                GeometryConverter.ToDirectionValueObject(primaryConnector.CoordinateSystem.BasisZ),
                GeometryConverter.ToDirectionValueObject(primaryConnector.CoordinateSystem.BasisX));
        }

        /// <summary>
        /// ファミリインスタンスからコネクタIDでコネクタを取得します。
        /// </summary>
        /// <remarks>
        /// <para>
        /// Infrastructure層の責務:
        /// - Revit SDK API（FamilyInstance、ConnectorManager、Connector等）を直接使用
        /// - Revit SDK ConnectorManager.Connectors、Connector.Idプロパティ使用
        /// - IEnumerable.FirstOrDefault()による要素取得
        /// - Connector.Idによるコネクタ識別
        /// </para>
        /// </remarks>
        public static Connector? GetConnectorById(FamilyInstance familyInstance, int connectorId)
        {
            // Reads the full connector set, so unlike the valid-connector helpers it can return a
            // plugin-box connector.
            ArgumentNullException.ThrowIfNull(familyInstance);

            // Connector.Id is compared with the given int, and the first connector with that id is
            // returned, or null when none has it.
            return familyInstance.MEPModel.ConnectorManager.Connectors
                .Cast<Connector>()
                .FirstOrDefault(c => c.Id == connectorId);
        }

        /// <summary>
        /// ConnectorEntityからRevit SDK Connectorを取得します。
        /// </summary>
        /// <remarks>
        /// <para>
        /// Infrastructure層の責務:
        /// - Revit SDK API（FamilyInstance、ElementId等）を直接使用
        /// - Domain層ValueObject（ElementIdValueObject.ToElementId()）の責務:
        ///   * ValueObjectの値取得
        /// - Repository内部メソッドGetConnectorById()、リフレクション不使用（直接ID比較）
        /// </para>
        /// </remarks>
        internal Connector? GetRevitConnectorFromEntity(ConnectorEntity connectorEntity)
        {
            // Used by Connect to turn both entities back into Revit connectors before joining
            // them.
            ArgumentNullException.ThrowIfNull(connectorEntity);

            // ValueObjectから値を取得
            ElementId ownerElementId = connectorEntity.OwnerId.ToElementId();

            // Revit SDK Element Retrieval
            if (_document.GetElement(ownerElementId) is not FamilyInstance familyInstance)
            {
                // Returns null when the owner is missing or not a family instance, so Connect can
                // report a clear error.
                return null;
            }

            // Repository内部メソッドConnectorId直接ID比較
            return GetConnectorById(familyInstance, connectorEntity.Index);
        }

        /// <summary>
        /// 有効なコネクタを取得します。
        /// プラグイン箱のコネクタは除外されます。
        /// </summary>
        public static IEnumerable<Connector> GetValidConnectors(FamilyInstance familyInstance) =>
            GetValidConnectors(familyInstance.MEPModel.ConnectorManager.Connectors.Cast<Connector>());

        /// <summary>
        /// コネクタのシーケンスから有効なコネクタを取得します。
        /// プラグイン箱のコネクタは除外されます。
        /// </summary>
        public static IEnumerable<Connector> GetValidConnectors(IEnumerable<Connector> connectors)
        {
            // The overload that takes a FamilyInstance passes its connector manager set through
            // here, so both overloads apply the same filter.
            ArgumentNullException.ThrowIfNull(connectors);
            // Where is lazy: each enumeration of the result checks IsValidConnector again and
            // follows the source order.
            return connectors.Where(IsValidConnector);
        }

        /// <summary>
        /// コネクタが有効かどうかを判定します。
        /// プラグイン箱のコネクタは無効と判定されます。
        /// </summary>
        public static bool IsValidConnector(Connector connector)
        {
            ArgumentNullException.ThrowIfNull(connector);
            // Classification is based only on the connector's Description text, which is wrapped
            // in the value object that decides IsPluginBox.
            ConnectorDescriptionValueObject connectorMEPInfo = new ConnectorDescriptionValueObject(connector.Description);

            // True means the connector is kept, so a connector whose description is classified as
            // a plugin box is never returned by GetValidConnectors.
            return !connectorMEPInfo.IsPluginBox();
        }

        /// <summary>
        /// レイアウトコネクタの法線・左右方向ベクトルを取得します。
        /// primaryでないコネクタの法線・左右方向ベクトルを返却します。
        /// </summary>
        /// <param name="instance">ファミリインスタンス</param>
        /// <returns>(法線ベクトル, 左右方向ベクトル)</returns>
        public static (DirectionValueObject? NormalVector, DirectionValueObject? LeftRightDirection) GetLayoutConnectorVectors(FamilyInstance instance)
        {
            ArgumentNullException.ThrowIfNull(instance);
            // The layout connector is chosen among valid connectors only, preferring a non-primary
            // one.
            Connector? layoutConnector = FindLayoutConnector(instance);
            // Both vectors are null together, so callers can test either one to learn that no
            // valid connector exists.
            if (layoutConnector == null)
                return (null, null);
            // BasisZ gives the normal and BasisX gives the left-right direction, both from the
            // same connector's coordinate system.
            return (
                GeometryConverter.ToDirectionValueObject(layoutConnector.CoordinateSystem.BasisZ),
                GeometryConverter.ToDirectionValueObject(layoutConnector.CoordinateSystem.BasisX)
            );
        }

        /// <summary>
        /// レイアウトコネクタ（primaryでない優先Validコネクタ）を取得します。
        /// </summary>
        private static Connector? FindLayoutConnector(FamilyInstance instance)
        {
            // Copying into a list means the connector set is filtered once, and the two searches
            // below reuse that result.
            List<Connector> layoutConnectors = [];
            layoutConnectors.AddRange(GetValidConnectors(instance));
            // For an instance with connectors A (primary) and B (non-primary), B is chosen here
            // even if A comes first.
            Connector? layoutConnector = layoutConnectors.FirstOrDefault(c => !c.GetMEPConnectorInfo().IsPrimary);
            if (layoutConnector == null)
            {
                // Reached only when no valid connector is non-primary, so the first valid primary
                // connector is used instead.
                layoutConnector = layoutConnectors.FirstOrDefault(c => c.GetMEPConnectorInfo().IsPrimary);
            }
            // Null only when the instance has no valid connector that either search matched.
            return layoutConnector;
        }

        /// <summary>
        /// ファミリインスタンスの有効なコネクタから、接続方向ベクトル（コネクタのZ方向）の一覧を取得します。
        /// </summary>
        public static IReadOnlyList<DirectionValueObject> GetConnectorDirections(FamilyInstance instance)
        {
            // One entry is added per valid connector, in the order the filtered connector set
            // enumerates.
            ArgumentNullException.ThrowIfNull(instance);
            List<DirectionValueObject> directions = [];
            foreach (var connector in GetValidConnectors(instance))
            {
                // BasisZ of each connector's coordinate system gives its connection direction.
                directions.Add(GeometryConverter.ToDirectionValueObject(connector.CoordinateSystem.BasisZ));
            }
            return directions;
        }

        /// <summary>
        /// ファミリインスタンスの有効なコネクタから、コネクタのCoordinateSystem.BasisX方向ベクトルの一覧を取得します。
        /// </summary>
        public static IReadOnlyList<DirectionValueObject> GetConnectorPlaneNormals(FamilyInstance instance)
        {
            // Uses the same filtering and order as GetConnectorDirections, so entries at the same
            // index come from the same connector as long as the connector set enumerates in the
            // same order.
            ArgumentNullException.ThrowIfNull(instance);
            List<DirectionValueObject> planeNormals = [];
            foreach (var connector in GetValidConnectors(instance))
            {
                // Here BasisX is collected instead of BasisZ, taken from the same coordinate
                // system.
                planeNormals.Add(GeometryConverter.ToDirectionValueObject(connector.CoordinateSystem.BasisX));
            }
            // An instance with only plugin-box connectors yields an empty list, not null.
            return planeNormals;
        }
    }
}
