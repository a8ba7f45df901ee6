/*
 * Finds the connector upstream of a run's first joiner, so start-mode conversion can extend that
 * busduct to the new unit. It first follows the joiner's existing connections in the model. If
 * that yields nothing, it searches the supplied busducts for a close, well-aligned free end.
 * Connectors described "PB" are ignored at every step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent.Interfaces;

namespace ObteRo.Models.StructuralComponent;

internal sealed class UpstreamConnectorResolver : IUpstreamConnectorResolver
{
    /// <summary>
    /// The connectivity lookup is tried first; the proximity search runs only when it returns null.
    /// </summary>
    public Connector ResolveForStart(UnitConversionContext ctx, List<IBusductComponent> busducts)
    {
        var upstreamConnector = ResolveUpstreamFromBusductStart(ctx);
        if (upstreamConnector is null)
            upstreamConnector = FindNearestBusductConnector(ctx, busducts);
        return upstreamConnector;
    }

    private Connector? ResolveUpstreamFromBusductStart(
        UnitConversionContext context)
    {
        var joiner = context.PreviousJoiner;
        var startBusductId = context.TargetBusduct.FamilyInstance.Id;

        // Takes any connector linked to the joiner's primary that belongs to another instance
        // other than the target busduct.
        var linked = joiner.PrimaryConnector.AllRefs?
            .Cast<Connector>()
            .FirstOrDefault(c =>
                c?.Owner is FamilyInstance fi &&
                fi.Id != joiner.FamilyInstance.Id &&
                fi.Id != startBusductId &&
                !string.Equals(c.Description, "PB", StringComparison.OrdinalIgnoreCase)
            );
        if (linked is not null)
            return linked;

        var candidates = new List<Connector>();
        // Fallback: among the joiner's own non-"PB" connectors, it needs one joined to the target
        // busduct and one other.
        candidates.AddRange(joiner.FamilyInstance.MEPModel.ConnectorManager.Connectors
            .Cast<Connector>()
            .Where(c => !string.Equals(c.Description, "PB", StringComparison.OrdinalIgnoreCase)));

        // With fewer than two candidates the other side cannot be told apart, so this returns
        // null.
        if (candidates.Count < 2) return null;

        var prevPB = candidates.FirstOrDefault(c =>
            c.AllRefs is ConnectorSet cs &&
            cs.Cast<Connector>().Any(rc =>
                rc?.Owner is FamilyInstance fi &&
                fi.Id.Equals(startBusductId))
        );

        if (prevPB is null)
            return null;

        // Follows the first candidate other than the busduct-facing one to a linked connector on a
        // different instance. That result may be null.
        var prevJoinerPrimary = candidates.First(c => c.Id != prevPB.Id).AllRefs?
            .Cast<Connector>()
            .FirstOrDefault(c =>
                c?.Owner is FamilyInstance fi &&
                fi.Id != joiner.FamilyInstance.Id &&
                !string.Equals(c.Description, "PB", StringComparison.OrdinalIgnoreCase)
            );
        return prevJoinerPrimary;
    }

    private Connector? FindNearestBusductConnector(
    UnitConversionContext context,
    List<IBusductComponent> busducts)
    {
        var joinerPrimary = context.PreviousJoiner.PrimaryConnector;
        var origin = joinerPrimary.Origin;
        var axis = joinerPrimary.CoordinateSystem.BasisZ.Normalize();

        // Considers both ends of every busduct except the target. It skips null, "PB", and
        // joiner-owned connectors.
        var best = busducts
            .Where(d => d.FamilyInstance.Id != context.TargetBusduct.FamilyInstance.Id)
            .SelectMany(d => new[] { d.PrimaryConnector, d.SecondaryConnector })
            .Where(x =>
                x is not null &&
                x.Owner is FamilyInstance duct &&
                duct.Id != context.PreviousJoiner.FamilyInstance.Id &&
                !string.Equals(x.Description, "PB", StringComparison.OrdinalIgnoreCase)
            )
            .Select(c =>
            {
                var dist = (c.Origin - origin).GetLength();
                var align = Math.Abs(axis.DotProduct(c.CoordinateSystem.BasisZ.Normalize()));
                return new { Conn = c, Dist = dist, Align = align };
            })
            .Where(x => x.Dist <= 0.1)
            .OrderByDescending(x => x.Align)
            .ThenBy(x => x.Dist)
            .FirstOrDefault();

        // Null when no end lies close enough.
        return best?.Conn;
    }
}
