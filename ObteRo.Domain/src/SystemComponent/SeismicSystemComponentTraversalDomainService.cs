/*
 * Builds the chain of components reachable from a starting step by repeatedly asking the
 * repository for the step after the current one, collecting each component in the order reached.
 * Each repository call receives the step returned by the previous call.
 */
using ObteRo.Domain.Instance;

namespace ObteRo.Domain.SystemComponent;

/// <summary>
/// 耐震システム構成部材の基点接続走査を担うドメインサービス
/// </summary>
public sealed class SeismicSystemComponentTraversalDomainService
{
    /// <summary>
    /// 基点ステップから次ステップへの連結を辿り、接続順の構成部材列を生成する。
    /// </summary>
    /// <param name="startStep">基点ステップ</param>
    /// <param name="repository">ステップ取得リポジトリ</param>
    /// <returns>接続順の構成部材列</returns>
    public IReadOnlyList<SeismicSystemComponentEntity> Traverse(
        SeismicSystemComponentTraversalStepValueObject startStep,
        ISeismicSystemComponentTraversalRepository repository)
    {
        ArgumentNullException.ThrowIfNull(startStep);
        ArgumentNullException.ThrowIfNull(repository);

        var results = new List<SeismicSystemComponentEntity>();
        // Tracks the IDs already collected, so a cycle in the repository's links ends the walk
        // instead of looping forever.
        var visitedIds = new HashSet<ElementIdValueObject>();

        // The start component is always included and marked visited, so a link leading back to it
        // stops the walk.
        results.Add(startStep.Component);
        visitedIds.Add(startStep.Component.ElementId);

        var currentStep = startStep;
        while (true)
        {
            var nextStep = repository.GetNextStep(currentStep);
            if (nextStep is null)
            {
                break;
            }

            // A repeated ID ends the walk without adding that component a second time.
            if (!visitedIds.Add(nextStep.Component.ElementId))
            {
                break;
            }

            results.Add(nextStep.Component);
            currentStep = nextStep;
        }

        return results;
    }
}
