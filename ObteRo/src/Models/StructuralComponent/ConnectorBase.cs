/*
 * Serves as the abstract base for connection components, holding the placement point, the family
 * instance and up to two connectors. Each subclass reports its kind through GetConnectorType.
 * Construction rejects a null position or instance and requires at least one connector.
 */
using System;
using Autodesk.Revit.DB;                // API
using Autodesk.Revit.DB.Mechanical;     // 機械系のAPI

namespace ObteRo.Models.StructuralComponent
{
    /// <summary>
    /// コネクタベースの基底クラス。
    /// </summary>
    internal abstract class ConnectorBase
    {
        /// <summary>
        /// コネクタベースの型
        /// </summary>
        internal enum ConnectorBaseType
        {
            HL, VL, PJ, VZ, HZ, HLVLR, HLVLL, TERMINAL, OTHER, UNDEFINED, DLD, DBND, ABND, DOFFSET, PJSZ
        };
        public XYZ Position { get; private set; }              // コネクタ配置のXYZ座標
        public FamilyInstance FamilyInstance { get; private set; } // 対象のファミリインスタンス
        public Connector PrimaryConnector { get; private set; }  // 主コネクタ（親）
        public Connector SecondaryConnector { get; private set; } // 副コネクタ（子）
        /// <summary>
        /// The constructor never sets this, so it stays 0 unless a subclass assigns it.
        /// </summary>
        public int ConnectionPointCount { get; protected set; } // 接続点の数

        /// <summary>
        /// 各派生クラスがコネクタのタイプを定義するメソッド。
        /// </summary>
        public abstract ConnectorBaseType GetConnectorType();

        /// <summary>
        /// 基底クラスのコンストラクタ。
        /// </summary>
        protected ConnectorBase(XYZ position, FamilyInstance familyInstance, Connector primaryConnector, Connector secondaryConnector)
        {
            Position = position ?? throw new ArgumentNullException(nameof(position));
            FamilyInstance = familyInstance ?? throw new ArgumentNullException(nameof(familyInstance));

            // One side may be null, as the factory passes for fallback and single-connector
            // components, but not both.
            if (primaryConnector == null && secondaryConnector == null)
            {
                throw new InvalidOperationException("主コネクタと副コネクタの両方が null です。いずれか一方は必須です。");
            }

            PrimaryConnector = primaryConnector;
            SecondaryConnector = secondaryConnector;
        }
    }
}
