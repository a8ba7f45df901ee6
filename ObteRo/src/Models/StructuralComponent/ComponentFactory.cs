/*
 * Builds component objects for the element connected across a given connector in a Revit MEP
 * model. Each lookup follows the connector's AllRefs to the first connector that is owned by a
 * different element and is not described as "PB". It casts that owner to a FamilyInstance and
 * finds the instance's other non-"PB" connector. It then reads the instance's "タイプ" and "形状" text
 * parameters to choose which object to construct. Upper lookups start from a primary connector and
 * lower lookups start from a secondary one, with the connector roles swapped. The class holds no
 * state, so its methods can be called in any order.
 */
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB;
using ObteRo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.Marshalling;
using Element = Autodesk.Revit.DB.Element;
using Point = Autodesk.Revit.DB.XYZ;

namespace ObteRo.Models.StructuralComponent
{
    class ComponentFactory
    {
        public ComponentFactory()
        {
        }

        #region 汎用メソッド
        /// <summary>
        /// 選択された要素から最も近いコネクタポイントを取得する。
        /// </summary>
        /// <param name="selectedElement"> 選択された要素。</param>
        /// <param name="selectedPoint"> 選択されたポイント。</param>
        /// <returns> 選択された要素上の選択されたポイントに最も近いコネクタポイント。</returns>
        public Connector? GetNearestConnerctorPoint(Element selectedElement, Point selectedPoint)
        {
            // When no connector manager is obtained for the element, the method returns null and
            // skips the nearest-connector search.
            ConnectorManager connectorManager = RevitUtilities.GetConnectorManager(selectedElement);
            if (connectorManager == null)
            {
                return null;
            }

            // コネクタポイントの中から最も近いポイントを取得
            Connector nearestConnector = RevitUtilities.GetNearestConnector(connectorManager.Connectors, selectedPoint);

            return nearestConnector;
        }

        /// <summary>
        /// 対象のElementの「屋外」パラメータを更新する。
        /// </summary>
        /// <param name="element">対象の Element オブジェクト</param>
        /// <param name="isOutdoor">「屋外」パラメータに設定する値（true: 1, false: 0）</param>
        public void UpdateOutdoorParameter(Element element, bool isOutdoor)
        {
            // A null element is ignored without error, but a missing parameter or one stored as
            // something other than an integer throws InvalidOperationException.
            if (element == null) return;

            // 「屋外」パラメータを取得
            Parameter parameter = element.LookupParameter("屋外")
                ?? throw new InvalidOperationException("要素に「屋外」パラメータが存在しません。");

            // パラメータが整数型（はい/いいえ）であることを確認
            if (parameter.StorageType == StorageType.Integer)
            {
                // Revit stores yes/no parameters as integers, so true is written as 1 and false as
                // 0. Revit only allows this Set inside an open transaction, which the caller must
                // provide.
                parameter.Set(isOutdoor ? 1 : 0); // 1: はい, 0: いいえ
            }
            else
            {
                throw new InvalidOperationException("「屋外」パラメータの型が非対応です。");
            }
        }
        #endregion

        #region コネクタベースの作成メソッド
        /// <summary>
        /// コネクタベースを作成
        /// </summary>
        /// <param name="primaryConnector">基準となる主コネクタ。</param>
        /// <returns>作成されたコネクタベース。</returns>
        public ConnectorBase? GetUpperConnectorBase(Connector primaryConnector)
        {
            // A null primaryConnector makes the null-conditional chain produce null, which returns
            // null below. Otherwise the first connector that is joined to it, belongs to another
            // element and is not "PB" is taken.
            Connector? upperSecondaryConnector = primaryConnector
                ?.AllRefs.Cast<Connector>()
                .FirstOrDefault(conn => conn.Owner.Id != primaryConnector.Owner.Id && conn.Description != "PB");
            if (upperSecondaryConnector == null)
            {
                return null;
            }

            // A connected owner that is not a FamilyInstance is treated as an error, not as
            // "nothing connected".
            FamilyInstance upperComponentFI = upperSecondaryConnector.Owner as FamilyInstance
                                         ?? throw new InvalidOperationException("ファミリインスタンスが不正です");

            // The neighbour's other connector is any non-"PB" connector except the one reached
            // through AllRefs. If several qualify, the first in ConnectorSet order wins.
            Connector? upperPrimaryConnector = upperComponentFI.MEPModel.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(conn => conn.Id != upperSecondaryConnector.Id && conn.Description != "PB");
            // A missing other connector is accepted only when the neighbour has at most one
            // non-"PB" connector. For example, an instance with the linked connector plus one "PB"
            // connector counts 1, so it continues with upperPrimaryConnector null.
            if (!HasSingleConnector(upperComponentFI) && upperPrimaryConnector == null)
            {
                return null;
            }

            // Both getters throw when the parameter is missing or empty, so an unset parameter
            // raises InvalidOperationException rather than reaching a default branch.
            string? connectorType = GetConnectorType(upperComponentFI) ?? "";
            string? connectorShape = GetConnectorShape(upperComponentFI) ?? "";

            // 作成元コネクタのOriginをPositionとして使用
            Point upperPosition;
            // Point-placed instances use their placement point. Any other Location, such as a
            // curve, falls back to the model origin.
            if (upperComponentFI.Location is LocationPoint locationPoint)
            {
                upperPosition = locationPoint.Point; // LocationPoint から座標を取得
            }
            else
            {
                upperPosition = XYZ.Zero; // デフォルト値
            }

            // For example, type "JOINER" with shape "HLJ" gives a Joiner of type HL with both
            // connectors. An unlisted shape gives type OTHER and keeps only the secondary
            // connector, which is non-null at this point, so the ConnectorBase constructor accepts
            // it. An unlisted type throws.
            switch (connectorType)
            {
                case "JOINER":
                    switch (connectorShape)
                    {
                        case "PJ":
                            return new Joiner(Joiner.Type.PJ, upperPosition, upperComponentFI, upperPrimaryConnector, upperSecondaryConnector);
                        case "HLJ":
                            return new Joiner(Joiner.Type.HL, upperPosition, upperComponentFI, upperPrimaryConnector, upperSecondaryConnector);
                        case "VLJ":
                            return new Joiner(Joiner.Type.VL, upperPosition, upperComponentFI, upperPrimaryConnector, upperSecondaryConnector);
                        default:
                            return new Joiner(Joiner.Type.OTHER, upperPosition, upperComponentFI, null, upperSecondaryConnector);
                    }
                case "UNIT":
                    switch (connectorShape)
                    {
                        case "VZU":
                            return new Unit(Unit.Type.VZ, upperPosition, upperComponentFI, upperPrimaryConnector, upperSecondaryConnector);
                        case "HZU":
                            return new Unit(Unit.Type.HZ, upperPosition, upperComponentFI, upperPrimaryConnector, upperSecondaryConnector);
                        case "HLVLUL":
                            return new Unit(Unit.Type.HLVLL, upperPosition, upperComponentFI, upperPrimaryConnector, upperSecondaryConnector);
                        case "HLVLUR":
                            return new Unit(Unit.Type.HLVLR, upperPosition, upperComponentFI, upperPrimaryConnector, upperSecondaryConnector);
                        default:
                            return new Unit(Unit.Type.OTHER, upperPosition, upperComponentFI, null, upperSecondaryConnector);
                    }
                // On this side an accessory always drops the primary connector.
                case "ACCESSORY":
                    return new Accessory(upperPosition, upperComponentFI, null, upperSecondaryConnector);
                default:
                    throw new InvalidOperationException($"未対応の接続部材タイプ: {connectorType}");
            }
        }
        /// <summary>
        /// コネクタベースを作成
        /// </summary>
        /// <param name="secondaryConnector">基準となる副コネクタ。</param>
        /// <returns>作成されたコネクタベース。接続コンポーネントが存在しない場合は null。</returns>
        public ConnectorBase? GetLowerConnectorBase(Connector secondaryConnector)
        {
            // This mirrors the upper lookup: it finds the first non-"PB" connector on another
            // element, and that element's remaining connector becomes the secondary side.
            Connector? lowerPrimaryConnector = secondaryConnector
                ?.AllRefs.Cast<Connector>()
                .FirstOrDefault(conn => conn.Owner.Id != secondaryConnector.Owner.Id && conn.Description!= "PB");

            if (lowerPrimaryConnector == null)
            {
                return null;
            }

            FamilyInstance lowerComponentFI = lowerPrimaryConnector.Owner as FamilyInstance
                                              ?? throw new InvalidOperationException("ファミリインスタンスが不正です");

            Connector? lowerSecondaryConnector = lowerComponentFI.MEPModel.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(conn => conn.Id != lowerPrimaryConnector.Id && conn.Description != "PB");
            // As in the upper lookup, only an instance with at most one non-"PB" connector may
            // continue with lowerSecondaryConnector null.
            if (!HasSingleConnector(lowerComponentFI) && lowerSecondaryConnector == null)
            {
                return null;
            }

            string? connectorType = GetConnectorType(lowerComponentFI) ?? "";
            string? connectorShape = GetConnectorShape(lowerComponentFI) ?? "";

            // 作成元コネクタのOriginをPositionとして使用
            Point lowerPosition;
            if (lowerComponentFI.Location is LocationPoint locationPoint)
            {
                lowerPosition = locationPoint.Point; // LocationPoint から座標を取得
            }
            else
            {
                lowerPosition = XYZ.Zero; // デフォルト値
            }

            // The mapping matches the upper lookup, except that fallbacks and accessories keep the
            // primary connector and drop the secondary.
            switch (connectorType)
            {
                case "JOINER":
                    switch (connectorShape)
                    {
                        case "PJ":
                            return new Joiner(Joiner.Type.PJ, lowerPosition, lowerComponentFI, lowerPrimaryConnector, lowerSecondaryConnector);
                        case "HLJ":
                            return new Joiner(Joiner.Type.HL, lowerPosition, lowerComponentFI, lowerPrimaryConnector, lowerSecondaryConnector);
                        case "VLJ":
                            return new Joiner(Joiner.Type.VL, lowerPosition, lowerComponentFI, lowerPrimaryConnector, lowerSecondaryConnector);
                        default:
                            return new Joiner(Joiner.Type.OTHER, lowerPosition, lowerComponentFI, lowerPrimaryConnector, null);
                    }
                case "UNIT":
                    switch (connectorShape)
                    {
                        case "VZU":
                            return new Unit(Unit.Type.VZ, lowerPosition, lowerComponentFI, lowerPrimaryConnector, lowerSecondaryConnector);
                        case "HZU":
                            return new Unit(Unit.Type.HZ, lowerPosition, lowerComponentFI, lowerPrimaryConnector, lowerSecondaryConnector);
                        case "HLVLUL":
                            return new Unit(Unit.Type.HLVLL, lowerPosition, lowerComponentFI, lowerPrimaryConnector, lowerSecondaryConnector);
                        case "HLVLUR":
                            return new Unit(Unit.Type.HLVLR, lowerPosition, lowerComponentFI, lowerPrimaryConnector, lowerSecondaryConnector);
                        default:
                            return new Unit(Unit.Type.OTHER, lowerPosition, lowerComponentFI, lowerPrimaryConnector, null);
                    }
                case "ACCESSORY":
                    return new Accessory(lowerPosition, lowerComponentFI, lowerPrimaryConnector, null);
                default:
                    throw new InvalidOperationException($"未対応の接続部材タイプ: {connectorType}");
            }
        }
        /// <summary>
        /// コネクタベースを作成
        /// </summary>
        /// <param name="primaryConnector">基準となる主コネクタ。</param>
        /// <returns>作成されたコネクタベース。接続コンポーネントが存在しない場合は null。</returns>
        public BusDuct? GetUpperBusduct(Connector primaryConnector)
        {
            // 主配管のコネクタが接続している副配管のコネクタを取得
            Connector? upperSecondaryConnector = primaryConnector
                ?.AllRefs.Cast<Connector>()
                .FirstOrDefault(conn => conn.Owner.Id != primaryConnector.Owner.Id && conn.Description != "PB");
            if (upperSecondaryConnector == null)
            {
                return null; // 接続コネクタが存在しない場合は null
            }

            // 副配管のコネクタからファミリインスタンスを特定
            FamilyInstance upperComponentFI = upperSecondaryConnector.Owner as FamilyInstance
                                         ?? throw new InvalidOperationException("ファミリインスタンスが不正です");

            // 副配管ファミリの主配管側コネクタを取得
            Connector? upperPrimaryConnector = upperComponentFI.MEPModel.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(conn => conn.Id != upperSecondaryConnector.Id && conn.Description != "PB");
            // Unlike the component lookups, a bus duct needs both connectors because both origins
            // are passed to the BusDuct constructor. There is no single-connector exception here.
            if (upperPrimaryConnector == null)
            {
                return null;
            }

            string? connectorType = GetConnectorType(upperComponentFI) ?? "";
            string? connectorShape = GetConnectorShape(upperComponentFI) ?? "";

            // Only type "DUCT" with shape "HD" builds a BusDuct and every other combination
            // throws. A null return therefore only means a connector was not found.
            if (connectorType == "DUCT")
            {
                switch (connectorShape)
                {
                    case "HD":
                        return new BusDuct(upperPrimaryConnector.Origin, upperSecondaryConnector.Origin, upperComponentFI, upperPrimaryConnector, upperSecondaryConnector);
                    default:
                        throw new InvalidOperationException($"未対応のバスダクト形状: {connectorShape}");
                }
            }
            throw new InvalidOperationException($"未対応のバスダクトタイプ: {connectorType}");
        }
        /// <summary>
        /// コネクタベースを作成
        /// </summary>
        /// <param name="secondaryConnector">基準となる副コネクタ。</param>
        /// <returns>作成されたコネクタベース。接続コンポーネントが存在しない場合は null。</returns>
        public BusDuct? GetLowerBusduct(Connector secondaryConnector)
        {
            // 接続副配管のコネクタが接続している主配管のコネクタを取得
            Connector? lowerPrimaryConnector = secondaryConnector
                ?.AllRefs.Cast<Connector>() 
                .FirstOrDefault(conn => conn.Owner.Id != secondaryConnector.Owner.Id && conn.Description != "PB");

            if (lowerPrimaryConnector == null)
            {
                return null;
            }

            // 主配管のコネクタからファミリインスタンスを特定
            FamilyInstance lowerComponentFI = lowerPrimaryConnector.Owner as FamilyInstance
                                              ?? throw new InvalidOperationException("ファミリインスタンスが不正です");

            // 主配管ファミリの副配管側コネクタを取得
            Connector? lowerSecondaryConnector = lowerComponentFI.MEPModel.ConnectorManager.Connectors.Cast<Connector>().FirstOrDefault(conn => conn.Id != lowerPrimaryConnector.Id && conn.Description!= "PB");
            // Both connectors are required again, and a missing one returns null instead of
            // throwing.
            if (lowerSecondaryConnector == null)
            {
                return null;
            }

            string? connectorType = GetConnectorType(lowerComponentFI) ?? "";
            string? connectorShape = GetConnectorShape(lowerComponentFI) ?? "";

            // The acceptance rule is the same as for the upper bus duct: "DUCT" with "HD"
            // succeeds, and anything else raises an exception.
            if (connectorType == "DUCT")
            {
                switch (connectorShape) 
                {
                    case "HD":
                        return new BusDuct(lowerPrimaryConnector.Origin, lowerSecondaryConnector.Origin, lowerComponentFI, lowerPrimaryConnector, lowerSecondaryConnector);
                    default:
                        throw new InvalidOperationException($"未対応のバスダクト形状: {connectorShape}");
                }
            }
            throw new InvalidOperationException($"未対応のバスダクトタイプ: {connectorType}");
        }

        /// <summary>
        /// コネクタタイプを取得
        /// </summary>
        private string GetConnectorType(FamilyInstance familyInstance)
        {
            // LookupParameter matches the parameter by its exact name on the instance. A missing
            // parameter or a null or empty value throws, so the method never returns null or an
            // empty string.
            Parameter parameter = familyInstance.LookupParameter("タイプ");
            if (parameter == null || String.IsNullOrEmpty(parameter.AsString()))
            {
                throw new InvalidOperationException("インスタンスパラメータの「タイプ」項目が設定されていません。");

            }
            return parameter.AsString();
        }

        /// <summary>
        /// コネクタ形状を取得
        /// </summary>
        private string GetConnectorShape(FamilyInstance familyInstance)
        {
            // This follows the same rule as the type lookup, but for the "形状" parameter.
            Parameter parameter = familyInstance.LookupParameter("形状");
            if (parameter == null || String.IsNullOrEmpty(parameter.AsString()))
            {
                throw new InvalidOperationException("インスタンスパラメータの「形状」項目が設定されていません。");

            }
            return parameter.AsString();
        }

        /// <summary>
        /// 他の配管があるかどうかを調べるメソッド
        /// </summary>
        private bool HasSingleConnector(FamilyInstance fi) => GetNonPbConnectors(fi).Take(2).Count() <= 1;

        /// <summary>
        /// 説明が"PB"でないコネクタを取得
        /// </summary>
        private IEnumerable<Connector> GetNonPbConnectors(FamilyInstance fi)
        {
            // MEPModelをチェック
            var mepModel = fi.MEPModel;
            // A missing MEPModel, ConnectorManager or Connectors yields an empty sequence.
            // HasSingleConnector counts that as zero and so treats the instance as single.
            if (mepModel == null) return Enumerable.Empty<Connector>();

            // ConnectorManagerをチェック
            var connectorManager = mepModel.ConnectorManager;
            if (connectorManager == null) return Enumerable.Empty<Connector>();

            // Connectorsをチェック
            var connectors = connectorManager.Connectors;
            // The filter runs lazily, so Take(2) in HasSingleConnector stops after two matches.
            // The count is then 0, 1 or 2, and a count of 1 or less means single.
            if (connectors == null) return Enumerable.Empty<Connector>();

            // フィルタリング
            return connectors
                .Cast<Connector>() // ConnectorSet を IEnumerable<Connector> にキャスト
                .Where(connector => connector != null && connector.Description != "PB");

        }

        #endregion
    }
}
