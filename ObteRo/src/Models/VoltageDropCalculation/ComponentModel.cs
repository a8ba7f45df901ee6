using Autodesk.Revit.DB;

namespace ObteRo.Models.VoltageDropCalculation
{
    /// <summary>
    /// コンポーネント情報を保持するモデルクラス
    /// </summary>
    public class ComponentModel
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ComponentModel(Element element, double fd, bool isPj,
            Connector primaryConnector, Connector secondaryConnector, double length)
        {
            // Every value is stored once as passed and cannot change afterwards. No argument is
            // checked.
            Element = element;
            FD = fd;
            IsPJ = isPj;
            PrimaryConnector = primaryConnector;
            SecondaryConnector = secondaryConnector;
            Length = length;
        }

        /// <summary>
        /// 要素
        /// </summary>
        public Element Element { get; }

        /// <summary>
        /// FD値
        /// </summary>
        public double FD { get; }

        /// <summary>
        /// PJ接続フラグ
        /// </summary>
        public bool IsPJ { get; }

        /// <summary>
        /// 1次側コネクター
        /// </summary>
        public Connector PrimaryConnector { get; }

        /// <summary>
        /// 2次側コネクター
        /// </summary>
        public Connector SecondaryConnector { get; }

        /// <summary>
        /// 配線長さ
        /// </summary>
        public double Length { get; }
    }
}
