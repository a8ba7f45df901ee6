using Autodesk.Revit.DB;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.StretchRouting;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Infrastructure;

/// <summary>
/// The parts a stretch takes beside the picked run, read from a stand-in run D1 -PJ- D2 -HZU- D3
/// -VLJ- D4 -HL (an SHV elbow) joined end to end.
/// </summary>
public class StretchComponentRepositoryTests
{
    private readonly Document _doc = new();
    private readonly FamilyInstance[] _ducts;
    private readonly StretchComponentRepository _repository;

    public StretchComponentRepositoryTests()
    {
        var duct = RevitModel.BusductSymbol(_doc);
        _ducts = Enumerable.Range(0, 4).Select(i => RevitModel.Busduct(duct, new XYZ(10 * i, 0, 0), 5)).ToArray();
        var elbow = RevitModel.JoinerSymbol(_doc, "HL", XYZ.BasisY);
        using (var transaction = new Transaction(_doc, "SHV"))
        {
            transaction.Start();
            elbow.LookupParameter("型式").Set("SHV");
            transaction.Commit();
        }
        elbow.AddParameter("幅", 1.0, SpecTypeId.Length);
        elbow.AddParameter("高さ", 0.5, SpecTypeId.Length);
        foreach (var arm in new[] { "Length1", "Length2", "Length3" })
            elbow.AddInstanceParameter(arm, 2.0, SpecTypeId.Length);
        RevitModel.Chain(_ducts[0], Part(RevitModel.JoinerSymbol(_doc), 7.5), _ducts[1], Part(RevitModel.UnitSymbol(_doc, "HZU"), 17.5),
            _ducts[2], Part(RevitModel.JoinerSymbol(_doc, "VLJ", XYZ.BasisY), 27.5), _ducts[3], Part(elbow, 37.5));
        _repository = new StretchComponentRepository(_doc);
    }

    // Upstream of D4 the VLJ asks for three connection points; the unit after it (two points) is
    // met while two are still missing, which asks for one more, so the walk reaches the PJ. D2 and
    // D3 stay one group across the unit, which keeps the run's direction.
    [Fact]
    public void UnitOnTheRunLengthensTheWalkAndKeepsTheGroup()
    {
        Assert.Equal(new[] { ComponentShape.VLJ, ComponentShape.HZU, ComponentShape.PJ },
            _repository.GetRequiredConnectorComponentsForStretch(Duct(3), true).Select(c => c.Shape));
        Assert.Single(_repository.GroupDuctsByDirection(new[] { Duct(1), Duct(2) }));
    }

    // The SHV elbow (shape HL) past D4 is read as an SHV HLJ joiner, so a stretch can reach it.
    [Fact]
    public void ShvElbowIsReadAsAnHlJoiner()
    {
        var elbow = Assert.IsType<ShvRoutingJoinerEntity>(_repository.GetFirstConnectedComponent(Duct(3), false));

        Assert.Equal(JoinerTypeEnum.HLJ, elbow.JoinerType);
    }

    // A run that closes on itself and never meets the given downstream duct: the walk stops when
    // it comes round, with the ring's two joiners.
    [Fact]
    public void WalkRoundAClosedRingEnds()
    {
        var duct = RevitModel.BusductSymbol(_doc);
        var ring = new[] { RevitModel.Busduct(duct, new XYZ(100, 0, 0), 5), RevitModel.Busduct(duct, new XYZ(110, 0, 0), 5) };
        RevitModel.Chain(ring[0], Part(RevitModel.JoinerSymbol(_doc), 107.5), ring[1], Part(RevitModel.JoinerSymbol(_doc), 117.5), ring[0]);

        var walk = Task.Run(() => _repository.GetComponentsBetween(Duct(ring[0]), Duct(3)));

        Assert.True(walk.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(2, walk.Result.Count);
    }

    private FamilyInstance Part(FamilySymbol symbol, double x) => new(symbol, Transform.CreateTranslation(new XYZ(x, 0, 0)));

    private RoutingBusductEntity Duct(int index) => Duct(_ducts[index]);

    private RoutingBusductEntity Duct(FamilyInstance instance) =>
        (RoutingBusductEntity)new DuctRepository(_doc, new ComponentShapeReader(_doc), new ConnectorRepository(_doc)).FindById(
            new ElementIdValueObject(instance.Id.Value), 1, new WiringSystemValueObject("3φ3W"), new MaterialValueObject("Al-Fe"),
            new RatedCurrentValueObject("1000"))!;
}
