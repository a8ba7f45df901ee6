using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Level;
using ObteRo.Domain.Seismic;

namespace ObteRo.Application.Busduct;

/// <summary>
/// バスダクト耐震支持装置の支持板間隔設定アプリケーションサービス<br/>
/// バスダクトの選択情報取得と設置場所判定を担う。
/// </summary>
public class SeismicBusductApplicationService
{
    private readonly ISeismicBusductRepository _busductRepository;
    private readonly ILevelRepository _levelRepository;

    /// <summary>
    /// <see cref="SeismicBusductApplicationService"/> インスタンスを生成する。
    /// </summary>
    /// <param name="busductRepository">バスダクトリポジトリ。</param>
    /// <param name="levelRepository">レベルリポジトリ。</param>
    public SeismicBusductApplicationService(
        ISeismicBusductRepository busductRepository,
        ILevelRepository levelRepository)
    {
        ArgumentNullException.ThrowIfNull(busductRepository);
        ArgumentNullException.ThrowIfNull(levelRepository);

        _busductRepository = busductRepository;
        _levelRepository = levelRepository;
    }

    /// <summary>
    /// 選択済み要素IDからバスダクト情報と設置場所分類結果を返す。
    /// </summary>
    /// <param name="selectedElementId">現在の選択要素ID。</param>
    /// <returns>
    /// 設置場所まで判定できたなら (<see cref="SeismicBusductEntity"/>, <see cref="InstallationLocationEnum"/>, <c>true</c>)。
    /// バスダクトのみ取得できたなら (<see cref="SeismicBusductEntity"/>, null, <c>false</c>)。
    /// 取得失敗なら (null, null, <c>false</c>)。
    /// </returns>
    /// <remarks>
    /// 呼び出し元（ViewModel）は UI スレッドで本メソッドを呼び出す事前条件を満たすこと。<br/>
    /// Revit API への直接アクセスは <see cref="ISeismicBusductRepository.FindById"/> 経由で発生するため、
    /// Revit アドインのメインスレッド以外から呼び出してはならない。
    /// </remarks>
    public (SeismicBusductEntity? Busduct, InstallationLocationEnum? Classification, bool Success)
        GetSelectedBusductInfo(int selectedElementId)
    {
        InstallationLocationEnum? classification = null;
        var success = false;

        var elementId = new ElementIdValueObject(selectedElementId);
        var busduct = _busductRepository.FindById(elementId);
        if (busduct is null)
        {
            return (null, null, false);
        }

        // 設置場所判定
        var levels = _levelRepository.GetLevels();
        // With no levels, classification is skipped and the busduct is returned with a null
        // classification and Success false.
        if (levels.Count > 0)
        {
            // Success is true only when a ceiling level is found for the busduct's elevation;
            // otherwise the busduct still comes back without a classification.
            var ceilingLevel = new CeilingLevelFinderDomainService().FindCeilingLevel(busduct.Elevation, levels);
            if (ceilingLevel is not null)
            {
                classification = new InstallationLocationClassifierDomainService().Classify(ceilingLevel, levels);
                success = true;
            }
        }

        return (busduct, classification, success);
    }
}
