using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Application.Busduct;

/// <summary>
/// ダクト敷設アプリケーションサービス<br/>
/// インスタンス配置済みのコネクタから外側に向けて追加で配置されたダクトを列挙する。
/// </summary>
public class BusductApplicationService
{
    /// <summary>
    /// ダクトのファミリタイプを示すキー文字列。
    /// </summary>
    public const string FamilySymbolKey = "HD";

    private readonly IDuctRepository _ductRepository;
    /// <summary>
    /// Creation order is kept; LatestBusduct and RollbackCreatedBusductsToCount rely on the last
    /// item being the newest.
    /// </summary>
    private readonly List<RoutingBusductEntity> _createdBusducts = [];

    /// <summary>
    /// <see cref="BusductApplicationService"/> インスタンスを生成する。
    /// </summary>
    /// <param name="ductRepository">ダクトデータへアクセスする <see cref="IDuctRepository"/>。</param>
    public BusductApplicationService(IDuctRepository ductRepository)
    {
        ArgumentNullException.ThrowIfNull(ductRepository);
        _ductRepository = ductRepository;
    }

    /// <summary>
    /// 作成されたバスダクトのリストを取得する。
    /// </summary>
    public IReadOnlyList<RoutingBusductEntity> CreatedBusducts => _createdBusducts.AsReadOnly();

    /// <summary>
    /// 最後に作成されたバスダクトを取得する。
    /// </summary>
    public RoutingBusductEntity? LatestBusduct => _createdBusducts.Count > 0 ? _createdBusducts[^1] : null;

    /// <summary>
    /// 最後に作成されたバスダクトの終点コネクタを取得する。
    /// </summary>
    public ConnectorEntity? LatestSecondaryConnector => LatestBusduct?.SecondaryConnector;

    /// <summary>
    /// 選択された回路の基準となる構成要素に対し、構造パラメータを適用する。<br/>
    /// バスダクト敷設処理の前に呼び出すことで、選択されたパレットのプロパティから算出した形状が適用される。
    /// </summary>
    /// <param name="model">形名（型式記号）値オブジェクト。</param>
    /// <param name="wiringSystem">配線系統値オブジェクト。</param>
    /// <param name="material">材質値オブジェクト。</param>
    /// <param name="ratedCurrent">定格電流値オブジェクト。</param>
    /// <param name="ratedVoltage">定格電圧値オブジェクト。</param>
    public void SetStructuralParameters(
        ComponentModel model,
        WiringSystemValueObject wiringSystem,
        MaterialValueObject material,
        RatedCurrentValueObject ratedCurrent,
        RatedVoltageValueObject ratedVoltage)
    {
        _ductRepository.SetStructuralParameters(model, wiringSystem, material, ratedCurrent, ratedVoltage);
    }

    /// <summary>
    /// コネクタからダクトを作成する。
    /// 構造パラメータは事前に <see cref="SetStructuralParameters"/> で設定しておく必要がある。
    /// </summary>
    /// <param name="sourceConnector">配置済みのコネクタ。</param>
    /// <param name="endPoint">ダクトの終点位置値オブジェクト。</param>
    /// <param name="familySymbolKey">ファミリタイプを示すキー文字列（例: "HD"）。</param>
    /// <returns>構造パラメータが適用された <see cref="RoutingBusductEntity"/>。</returns>
    public RoutingBusductEntity Create(ConnectorEntity sourceConnector, PositionValueObject endPoint, string familySymbolKey)
    {
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(endPoint);
        ArgumentNullException.ThrowIfNull(familySymbolKey);

        var busduct = _ductRepository.Create(sourceConnector, endPoint, familySymbolKey);
        // A null result from the repository is not recorded, but it is still returned to the
        // caller despite the non-nullable return type.
        if (busduct is not null)
        {
            _createdBusducts.Add(busduct);
        }

        return busduct!;
    }

    /// <summary>
    /// ダクトの始点コネクタは固定したまま終点を移動する（長さを調整する）。
    /// </summary>
    /// <param name="duct"><see cref="IDuctEntity"/>（既存）。</param>
    /// <param name="newEndPosition">新しい終点位置値オブジェクト。</param>
    public void AdjustLength(IDuctEntity duct, PositionValueObject newEndPosition)
    {
        ArgumentNullException.ThrowIfNull(duct);
        ArgumentNullException.ThrowIfNull(newEndPosition);

        _ductRepository.AdjustLength(duct, newEndPosition);
    }

    /// <summary>
    /// ダクトを削除する。
    /// </summary>
    /// <param name="busduct"><see cref="RoutingBusductEntity"/>（既存）。</param>
    public void Delete(RoutingBusductEntity busduct)
    {
        ArgumentNullException.ThrowIfNull(busduct);

        _ductRepository.Delete(busduct);
        // Removal is by Id rather than by reference, so a different entity instance for the same
        // element is also removed.
        _createdBusducts.RemoveAll(b => b.Id.Equals(busduct.Id));
    }

    /// <summary>
    /// ライブプレビュー用に一時的なダクトを作成する（ _createdBusducts には記録しない）。
    /// 通常の <see cref="Create"/> は _createdBusducts への記録を伴うため、
    /// プレビュー中に count 操作が発生すると不正な件数になる。
    /// こちらは記録を行わないため、キャンセル時にロールバック処理は不要。
    /// </summary>
    public RoutingBusductEntity? CreateForPreview(ConnectorEntity sourceConnector, PositionValueObject endPoint, string familySymbolKey)
    {
        ArgumentNullException.ThrowIfNull(sourceConnector);
        ArgumentNullException.ThrowIfNull(endPoint);
        ArgumentNullException.ThrowIfNull(familySymbolKey);

        // Nothing is recorded, so previews do not shift LatestBusduct or the counts used for
        // rollback.
        return _ductRepository.Create(sourceConnector, endPoint, familySymbolKey);
    }

    /// <summary>
    /// 指定したコネクタに接続されているダクトを取得する。
    /// インスタンス配置済みのコネクタが渡された場合、外側に接続されているダクトを返す。
    /// 接続されていない場合は null。
    /// </summary>
    /// <param name="connector">検索対象のコネクタ。</param>
    public IDuctEntity? FindByConnector(ConnectorEntity connector)
    {
        ArgumentNullException.ThrowIfNull(connector);

        return _ductRepository.FindByConnector(connector);
    }

    /// <summary>
    /// 内部で保持している作成済みダクトのリストをクリアする。<br/>
    /// ファミリの再読み込みなど、UI側で一時的に生成したプレビュー用ダクト等を一掃する際に使用する。
    /// </summary>
    public void Reset()
    {
        // Only the list is cleared; elements already in the model are not deleted.
        _createdBusducts.Clear();
    }

    /// <summary>
    /// 内部で保持している作成済みダクトのリストを、指定した件数まで巻き戻す。
    /// </summary>
    /// <param name="count">残す件数。</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="count"/> が 0 未満の場合にスローされます。</exception>
    public void RollbackCreatedBusductsToCount(int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "件数は0以上である必要があります。");
        }

        // A count at or above the current size is a no-op; for example, with 5 recorded and a
        // count of 2, the last 3 entries are removed.
        if (_createdBusducts.Count <= count)
        {
            return;
        }

        // Only the tracking list is trimmed; the ducts themselves are not deleted here.
        _createdBusducts.RemoveRange(count, _createdBusducts.Count - count);
    }
}
