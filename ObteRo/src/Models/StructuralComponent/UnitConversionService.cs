/*
 * Replaces a sequence of joiner, short busduct and joiner with a single unit. IsConvertible
 * screens the candidate, DetermineUnitMode picks start or middle handling from the current counts,
 * and ConvertUnit carries it out. Both modes create the unit through ConnectorFactory and then
 * delete the two joiners and the target busduct. Start mode also looks for an upstream busduct and
 * stretches it to meet the new unit.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent.Interfaces;

namespace ObteRo.Models.StructuralComponent;

internal sealed class UnitConversionService : IUnitConversionService
{
    private readonly BusDuctFactory _busDuctFactory;
    private readonly ConnectorFactory _connectorFactory;
    private readonly IUpstreamConnectorResolver _upstreamConnectorResolver;

    public UnitConversionService(
        BusDuctFactory busDuctFactory,
        ConnectorFactory connectorFactory,
        IUpstreamConnectorResolver upstreamConnectorResolver)
    {
        _busDuctFactory = busDuctFactory;
        _connectorFactory = connectorFactory;
        _upstreamConnectorResolver = upstreamConnectorResolver;
    }

    /// <summary>
    /// Modes other than Start and Middle fall through and change nothing.
    /// </summary>
    public void ConvertUnit(UnitConversionContext context)
    {
        switch (context.Mode)
        {
            case UnitConversionMode.Start:  ConvertFromStart(context);  break;
            case UnitConversionMode.Middle: ConvertForMiddle(context); break;
        }
    }

    public UnitConversionMode DetermineUnitMode()
    {
        // Start applies only when there are exactly two connectors and at most two busducts; every
        // other state is handled as mid-run.
        if (_connectorFactory.Connectors.Count == 2 && _busDuctFactory.BusDucts.Count <= 2)
            return UnitConversionMode.Start;
        return UnitConversionMode.Middle;
    }

    public bool IsConvertible(UnitConversionContext context)
    {
        // Only HL and VL previous joiners qualify; the newest joiner's type is not checked here.
        if (context.PreviousJoiner.JoinerType != Joiner.Type.HL &&
            context.PreviousJoiner.JoinerType != Joiner.Type.VL)
            return false;

        // A busduct longer than UnitConversionMinLength is kept; one of exactly that length still
        // converts.
        if (context.TargetBusduct.Start.DistanceTo(context.TargetBusduct.End) > BusDuctFactory.UnitConversionMinLength)
            return false;

        var previousDir = context.PreviousJoiner.PrimaryConnector.CoordinateSystem.BasisZ.Normalize();
        var newestDir   = context.NewestJoiner.SecondaryConnector.CoordinateSystem.BasisZ.Normalize();
        // Connector axes pointing the same way block conversion. Opposite axes, such as (0,0,1)
        // against (0,0,-1), still pass.
        if (previousDir.IsAlmostEqualTo(newestDir, 1e-6))
            return false;

        return true;
    }

        private void ConvertForMiddle(UnitConversionContext context)
    {
        _connectorFactory.CreateUnit(context.PreviousJoiner, context.NewestJoiner, context.SelectedPoint);
        DeleteOldComponents(context);
    }

    private void ConvertFromStart(UnitConversionContext context)
    {
        var upstreamConnector = _upstreamConnectorResolver.ResolveForStart(context, _busDuctFactory.BusDucts);
        // With no upstream connector found, this behaves exactly like middle mode.
        if (upstreamConnector == null)
        {
            _connectorFactory.CreateUnit(context.PreviousJoiner, context.NewestJoiner, context.SelectedPoint);
            DeleteOldComponents(context);
            return;
        }

        IBusductComponent upstreamBusduct = _busDuctFactory.GetBusductByConnector(upstreamConnector);
        // If no busduct, or one without a primary connector, is found, this returns before a unit
        // is created and leaves every component in place.
        if (upstreamBusduct?.PrimaryConnector == null)
            return;

        _connectorFactory.CreateUnit(context.PreviousJoiner, context.NewestJoiner, context.SelectedPoint);
        // Takes the last entry of Connectors as the unit just created; if it is not a Unit, the
        // old components are kept.
        var unit = _connectorFactory.Connectors.Last() as Unit;
        if (unit == null)
            return;

        var unitPrimary = unit.PrimaryConnector;

        // Registers the upstream busduct only when no entry shares its FamilyInstance Id, so it is
        // not listed twice.
        if (!_busDuctFactory.BusDucts.Any(b => b.FamilyInstance.Id == upstreamBusduct.FamilyInstance.Id))
            _busDuctFactory.Add(upstreamBusduct);

        // Stretches the upstream busduct's primary end to the new unit's primary connector origin
        // so the two meet.
        upstreamBusduct.AdjustLength(unitPrimary.Origin, upstreamBusduct.PrimaryConnector);
        DeleteOldComponents(context);
    }

    /// <summary>
    /// Removes both joiners and the target busduct from their factories; callers run this only
    /// after creating the replacement unit.
    /// </summary>
    private void DeleteOldComponents(UnitConversionContext context)
    {
        _connectorFactory.Delete(context.PreviousJoiner);
        _connectorFactory.Delete(context.NewestJoiner);
        _busDuctFactory.Delete(context.TargetBusduct);
    }
}
