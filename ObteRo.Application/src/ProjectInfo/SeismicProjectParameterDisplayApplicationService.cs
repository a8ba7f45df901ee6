/*
 * Decides the display values of the seismic project parameters by handing the project values, the
 * ini defaults and the current seismic class to a new
 * SeismicProjectParameterDisplayDecisionDomainService on each call.
 */
using ObteRo.Domain.ProjectInfo;
using ObteRo.Domain.Seismic;

namespace ObteRo.Application.ProjectInfo;

/// <summary>
/// 耐震プロジェクトパラメータの表示値を決定するアプリケーションサービスです。
/// </summary>
public sealed class SeismicProjectParameterDisplayApplicationService
{
    /// <summary>
    /// 表示用の耐震プロジェクトパラメータを決定します。
    /// </summary>
    public SeismicProjectParameterDisplayDecisionValueObject ResolveDisplayParameters(
        SeismicProjectParameterValuesValueObject projectParameters,
        SeismicProjectParameterValuesValueObject defaultParameters,
        SeismicClassEnum currentSeismicClass)
    {
        // Only projectParameters is checked here; defaultParameters is passed on as given.
        ArgumentNullException.ThrowIfNull(projectParameters);

        var domainService = new SeismicProjectParameterDisplayDecisionDomainService();
        return domainService.ResolveDisplayDecision(projectParameters, defaultParameters, currentSeismicClass);
    }
}
