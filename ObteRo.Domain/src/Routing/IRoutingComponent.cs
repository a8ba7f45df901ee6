using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Domain.Routing
{
    /// <summary>
    /// 配線アルゴリズムで利用可能とするコンポーネントのインターフェース。
    /// 
    /// 配線アルゴリズムは接続部材を <see cref="ComponentModel"/>、
    /// <see cref="ComponentType"/>、<see cref="ComponentShape"/> で分類し、
    /// 配管作成時は <see cref="TypeName"/> を PipingSystemType 名として利用します。
    /// <para>
    /// Revit の Element はこのインターフェースを直接実装せず、
    /// インフラ層のラッパークラスがこのインターフェースを実装します。
    /// Domain 層では Revit API への依存を持ちません。
    /// </para>
    /// </summary>
    public interface IRoutingComponent
    {
        /// <summary>
        /// 部材のユニークID。
        /// </summary>
        ElementIdValueObject Id { get; }

        /// <summary>
        /// 配線アルゴリズム上の接続部材モデル。
        /// </summary>
        ComponentModel Model { get; }

        /// <summary>
        /// 配線アルゴリズム上の配線タイプ。
        /// </summary>
        ComponentType Type { get; }

        /// <summary>
        /// 配線アルゴリズム上の部材形状。
        /// </summary>
        ComponentShape Shape { get; }

        /// <summary>
        /// 配管作成時に参照する Revit PipingSystemType 名。
        /// 例: M_TF、HD。
        /// </summary>
        string TypeName { get; }

        /// <summary>
        /// 現在使用中のコネクタ。
        /// </summary>
        ConnectorEntity? SelectedConnector { get; }

        /// <summary>
        /// 利用可能な配線システム。
        /// </summary>
        WiringSystemValueObject WiringSystem { get; }

        /// <summary>
        /// 使用可能な材料。
        /// </summary>
        MaterialValueObject Material { get; }

        /// <summary>
        /// 定格電流。
        /// </summary>
        RatedCurrentValueObject RatedCurrent { get; }

        /// <summary>
        /// 定格電圧。
        /// </summary>
        RatedVoltageValueObject RatedVoltage { get; }

        /// <summary>
        /// 自身の前段にジョイナーを挿入する必要があるかを判定します。
        /// </summary>
        bool RequiresJoinerFirst()
        {
            // For SHV, only shapes outside TF, TL and JOINT require a joiner, whatever their Type.
            // For other models the answer depends on Type alone.
            if (Model == ComponentModel.SHV)
            {
                return Shape switch
                {
                    ComponentShape.TF => false,
                    ComponentShape.TL => false,
                    ComponentShape.JOINT => false,
                    _ => true
                };
            }

            return Type == ComponentType.Duct;
        }

        /// <summary>
        /// 配管用ガイドラインの始点として扱うべきかを判定します。
        /// </summary>
        bool ShouldTreatAsDuctStart()
        {
            if (Type != ComponentType.Duct)
            {
                return false;
            }

            // A Duct-type SHV counts as a duct start only when its shape is HD. Duct-type
            // components of any other model always count.
            return Model != ComponentModel.SHV || Shape == ComponentShape.HD;
        }

        /// <summary>
        /// ガイドライン配管で直交ガイドラインが必要かを判定します。
        /// </summary>
        bool RequiresOrthogonalGuidelines()
        {
            // SHV decides by shape (HD only) and ignores Type. Other models decide by Type alone.
            if (Model == ComponentModel.SHV)
            {
                return Shape == ComponentShape.HD;
            }

            return Type == ComponentType.Duct;
        }

        /// <summary>
        /// object 用ドラッグ延長 v2 において、コネクタを横断して連続処理を継続できるかを判定します。
        /// SHV はジョイント形状のみ、SHV 以外は PJ 形状のみが継続対象です。
        /// </summary>
        bool CanContinueObjectDragStretchV2AcrossConnector()
        {
            // SHV continues only across JOINT shapes, and other models only across PJ shapes,
            // independent of Type.
            if (Model == ComponentModel.SHV)
            {
                return Shape == ComponentShape.JOINT;
            }

            return Shape == ComponentShape.PJ;
        }

        /// <summary>
        /// object 用ドラッグ延長 v2 において、ダクトを横断して連続処理を継続できるかを判定します。
        /// ダクト (HD) 形状のみが継続対象です。
        /// </summary>
        bool CanContinueObjectDragStretchV2AcrossDuct()
        {
            // This depends on shape only, so an HD shape of any model or type continues.
            return Shape == ComponentShape.HD;
        }
    }
}
