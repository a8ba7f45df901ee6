using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// 階（フロア）情報を取得・処理するサービスのインターフェースです。
    /// </summary>
    public interface IFloorService
    {
        /// <summary>
        /// 指定したZ座標（フィート）より下にある最も近いフロアを取得
        /// </summary>
        /// <param name="zCoordinate">基準となるZ座標（Revit内部単位：フィート）</param>
        /// <returns>下位フロアの情報（見つからない場合はnull）</returns>
        FloorModel FindNearestFloorBelow(double zCoordinate);

        /// <summary>
        /// ドキュメント内のすべてのフロアを取得
        /// </summary>
        /// <returns>フロア情報のリスト</returns>
        List<FloorModel> GetAllFloors();

        /// <summary>
        /// フロアの天井高（ミリメートル）を取得
        /// </summary>
        /// <param name="floor">対象のフロア</param>
        /// <returns>天井高（mm）</returns>
        double GetFloorHeightMm(FloorModel floor);

        /// <summary>
        /// 上部システムか下部システムかによって、フロアの高さを考慮したルートの長さ（メートル）を計算
        /// </summary>
        /// <param name="floor">対象のフロア</param>
        /// <param name="trIsAbove">TRが上部システムであるかどうか（true: 上部、false: 下部）</param>
        /// <returns>ルート長（メートル）</returns>
        double GetRouteLengthM(FloorModel floor, bool trIsAbove);
    }
}
