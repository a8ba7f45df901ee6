/*
 * Passes guideline creation and clearing requests to a guideline repository after checking every
 * reference argument for null. Each create method forwards its inputs unchanged and returns
 * exactly what the repository builds. The orthogonal variant takes only a base point and returns a
 * list. The normal, directional and symmetric variants each take a point, a line direction and a
 * plane normal and return a single guideline. The service holds no state of its own beyond the
 * repository, so ClearAll's effect depends entirely on the repository.
 */
using ObteRo.Domain.Guideline;
using ObteRo.Domain.Instance;

namespace ObteRo.Application.Guideline;

/// <summary>
/// 留注出アプリケーションサービス
/// </summary>
public class GuidelineApplicationService
{
    private readonly IGuidelineRepository _guidelineRepository;

    /// <summary>
    /// コンストラクター
    /// </summary>
    public GuidelineApplicationService(IGuidelineRepository guidelineRepository)
    {
        // A null repository fails at construction rather than on the first call.
        ArgumentNullException.ThrowIfNull(guidelineRepository);
        _guidelineRepository = guidelineRepository;
    }

    /// <summary>
    /// 指定した基準点を中心にXYZ軸方向の３本の留注出を作成する
    /// </summary>
    /// <param name="basePoint">留注出の中心となる基準点</param>
    /// <returns>作成された留注出エンティティのリスト</returns>
    public IReadOnlyList<GuidelineEntity> CreateOrthogonalGuidelines(PositionValueObject basePoint)
    {
        ArgumentNullException.ThrowIfNull(basePoint);
        // The repository's list is returned as is, and its size is not checked here.
        return _guidelineRepository.CreateOrthogonalGuidelines(basePoint);
    }

    /// <summary>
    /// 指定した基準点と方向ベクトルから、法線留注出を作成する
    /// </summary>
    /// <param name="origin">原点座標</param>
    /// <param name="direction">留注出の方向ベクトル</param>
    /// <param name="planeNormal">平面の法線ベクトル</param>
    /// <returns>作成された留注出エンティティ</returns>
    public GuidelineEntity CreateNormalGuideline(
        PositionValueObject origin,
        DirectionValueObject direction,
        DirectionValueObject planeNormal)
    {
        ArgumentNullException.ThrowIfNull(origin);
        ArgumentNullException.ThrowIfNull(direction);
        ArgumentNullException.ThrowIfNull(planeNormal);
        // The normal variant names its point origin, where the other two say basePoint. All three
        // pass the point, direction and normal in the same order.
        return _guidelineRepository.CreateNormalGuideline(origin, direction, planeNormal);
    }

    /// <summary>
    /// 指定した基準点と方向ベクトルから、方向留注出を作成する
    /// </summary>
    /// <param name="basePoint">基準点</param>
    /// <param name="lineDirection">留注出の方向ベクトル</param>
    /// <param name="planeNormal">平面の法線ベクトル</param>
    /// <returns>作成された留注出エンティティ</returns>
    public GuidelineEntity CreateDirectionalGuideline(
        PositionValueObject basePoint,
        DirectionValueObject lineDirection,
        DirectionValueObject planeNormal)
    {
        ArgumentNullException.ThrowIfNull(basePoint);
        ArgumentNullException.ThrowIfNull(lineDirection);
        ArgumentNullException.ThrowIfNull(planeNormal);
        return _guidelineRepository.CreateDirectionalGuideline(basePoint, lineDirection, planeNormal);
    }

    /// <summary>
    /// 指定した基準点を中心に対称な留注出を作成する
    /// </summary>
    /// <param name="basePoint">留注出の中心となる基準点</param>
    /// <param name="lineDirection">留注出の線の方向を示すベクトル</param>
    /// <param name="planeNormal">留注出が含まれる平面の法線ベクトル</param>
    /// <returns>作成された留注出エンティティ</returns>
    public GuidelineEntity CreateSymmetricGuideline(
        PositionValueObject basePoint,
        DirectionValueObject lineDirection,
        DirectionValueObject planeNormal)
    {
        ArgumentNullException.ThrowIfNull(basePoint);
        ArgumentNullException.ThrowIfNull(lineDirection);
        ArgumentNullException.ThrowIfNull(planeNormal);
        return _guidelineRepository.CreateSymmetricGuideline(basePoint, lineDirection, planeNormal);
    }

    /// <summary>
    /// 留注出をすべて削除する
    /// </summary>
    public void ClearAll()
    {
        // There are no arguments to check, so the call is forwarded directly.
        _guidelineRepository.ClearAll();
    }
}
