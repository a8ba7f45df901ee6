/*
 * Sets the vertical steel length of supports so that it reaches the nearest ceiling above each
 * one. Two entry points pick the supports, either by explicit support IDs or by scope component
 * IDs. Both then load ceiling candidates and support positions and run the same adjustment inside
 * one unit-of-work call. The result gives the IDs the repository reports as applied, the IDs with
 * no ceiling found, and how many supports were targeted.
 */
using System.Collections.Generic;
using ObteRo.Application.UnitOfWork;
using ObteRo.Domain.Ceiling;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;

namespace ObteRo.Application.Support;

public sealed class SeismicSupportVerticalSteelAdjustmentApplicationService : ISeismicSupportVerticalSteelAdjustmentApplicationService
{
    private readonly ISeismicSupportVerticalSteelAdjustmentRepository _repository;
    private readonly CeilingDomainService _ceilingDomainService;
    private readonly IUnitOfWork _unitOfWork;

    public SeismicSupportVerticalSteelAdjustmentApplicationService(
        ISeismicSupportVerticalSteelAdjustmentRepository repository,
        CeilingDomainService ceilingDomainService,
        IUnitOfWork unitOfWork)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(ceilingDomainService);
        ArgumentNullException.ThrowIfNull(unitOfWork);

        _repository = repository;
        _ceilingDomainService = ceilingDomainService;
        _unitOfWork = unitOfWork;
    }

    public (
        IReadOnlyList<ElementIdValueObject> AppliedIds,
        IReadOnlyList<ElementIdValueObject> UnappliedIds,
        int AdjustmentTargetSupportCount) ExecuteAdjustmentForSupports(
            IReadOnlyCollection<ElementIdValueObject> supportIds)
    {
        ArgumentNullException.ThrowIfNull(supportIds);
        // An empty ID list returns before any unit of work is opened. The scope-based entry point
        // below opens one even when nothing matches.
        if (supportIds.Count == 0)
            return ([], [], 0);

        return _unitOfWork.Execute("縦鋼材長さを調整する", () =>
        {
            var ceilings = _repository.GetCeilingCandidates();
            var supports = _repository.GetAdjustmentTargetSupportsByIds(supportIds);
            return AdjustVerticalSteelLengths(ceilings, supports);
        });
    }

    public (
        IReadOnlyList<ElementIdValueObject> AppliedIds,
        IReadOnlyList<ElementIdValueObject> UnappliedIds,
        int AdjustmentTargetSupportCount) ExecuteAdjustment(
            IReadOnlyCollection<ElementIdValueObject> scopeComponentIds)
    {
        ArgumentNullException.ThrowIfNull(scopeComponentIds);

        return _unitOfWork.Execute("縦鋼材長さを調整する", () =>
        {
            var ceilings = _repository.GetCeilingCandidates();
            var supports = _repository.GetAdjustmentTargetSupports(scopeComponentIds);
            return AdjustVerticalSteelLengths(ceilings, supports);
        });
    }

    private (
        IReadOnlyList<ElementIdValueObject> AppliedIds,
        IReadOnlyList<ElementIdValueObject> UnappliedIds,
        int AdjustmentTargetSupportCount) AdjustVerticalSteelLengths(
            IReadOnlyList<CeilingValueObject> ceilings,
            IReadOnlyList<(ElementIdValueObject SupportId, PositionValueObject SupportPosition)> supports)
    {
        if (supports.Count == 0)
            return ([], [], 0);

        var unappliedIds = new List<ElementIdValueObject>();
        var adjustmentCandidates = new List<(ElementIdValueObject SupportId, double Length)>();

        foreach (var (supportId, supportPosition) in supports)
        {
            var targetCeiling = _ceilingDomainService.FindNearestAbove(ceilings, supportPosition);
            if (targetCeiling == null)
            {
                unappliedIds.Add(supportId);
                continue;
            }

            var length = targetCeiling.CalculateVerticalSteelLengthTo(supportPosition);
            // A support that has a ceiling but no computable length is skipped without notice: it
            // is neither a candidate nor in the unapplied list, so it shows up only in the total
            // count. For example, five supports where one lacks a ceiling and one lacks a length
            // give three candidates, one unapplied ID and a count of five.
            if (!length.HasValue)
                continue;

            adjustmentCandidates.Add((supportId, length.Value));
        }

        // The repository's returned list decides which candidates count as applied, not this
        // method.
        var result = _repository.SetVerticalSteelLengths(adjustmentCandidates);

        return (
            result,
            unappliedIds,
            supports.Count
        );
    }
}
