/*
 * Exercises the repositories that turn family instances into domain entities: seismic busducts,
 * hanger support strength parameters, connector end pairs and routing joiners. Each test builds a
 * fresh Document and creates family symbols with named parameters and connector frames through the
 * Symbol and Frame helpers. It then places instances and reads them back through a repository
 * built over that document. Joiner creation and deletion run inside a committed transaction
 * through Modify.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.Support;
using ObteRo.Infrastructure.SupportPart;
using Xunit;

namespace ObteRo.Tests.Infrastructure;

/// <summary>
/// The repositories that read busducts, supports and joiners from their family parameters, on
/// families carrying the parameter names those repositories look up.
/// </summary>
[Collection("RevitHost")]
public class FamilyParameterRepositoryTests
{
    /// <summary>
    /// Symbol adds names in this list as instance parameters; every other name becomes a type
    /// parameter.
    /// </summary>
    private static readonly string[] InstanceParameterNames = { "屋外", "FD" };

    // The primary end faces -X; its BasisX (the connector plane normal) decides the layout.
    [Theory]
    [InlineData(0, 0, 1, 1, DirectionEnum.Horizontal, BusductInstallationEnvironmentEnum.Outdoor)]
    [InlineData(0, 1, 0, 0, DirectionEnum.Vertical, BusductInstallationEnvironmentEnum.Indoor)]
    public void SeismicBusductIsReadFromItsFamilyParameters(
        double nx, double ny, double nz, int outdoor, DirectionEnum layout, BusductInstallationEnvironmentEnum environment)
    {
        var document = new Document();
        // The plane normal given by each case becomes BasisX of both end frames; only 屋外 changes
        // between the cases.
        var busduct = SeismicBusduct(document, new XYZ(nx, ny, nz), p => p["屋外"] = outdoor);
        var repository = new SeismicBusductRepository(document, new ConnectorRepository(document));

        // FindById returns null for elements that are not such busducts, hence the null-forgiving
        // operator.
        var entity = repository.FindById(Id(busduct))!;

        Assert.Equal(layout, entity.LayoutDirection.Value);
        Assert.Equal(environment, entity.InstallationEnvironment.Value);
        Assert.Equal(BusductModelEnum.SST, entity.Model.Value);
        Assert.Equal(new WiringSystemValueObject("3φ4W"), entity.WiringSystem);
        Assert.Equal(new MaterialValueObject("Al-Al"), entity.Material);
        Assert.Equal(new RatedCurrentValueObject("1000"), entity.RatedCurrent);
        // The tuple compares unit weight, total length and elevation in one assertion. The 12
        // matches the Z of the instance's translation.
        Assert.Equal((25.5, 10.0, 12.0), (entity.UnitWeight.Value, entity.TotalLength, entity.Elevation));
        // A level is not a busduct instance, so the lookup gives null instead of throwing.
        Assert.Null(repository.FindById(Id(new Level(document, "1FL", 0))));
    }

    [Theory]
    [InlineData("形状", "PJ", false)]
    [InlineData("型式", null, true)]
    [InlineData("単位重量", "heavy", true)]
    [InlineData("屋外", "no", true)]
    [InlineData("FD", null, true)]
    public void SeismicBusductOtherThanABusductIsNullAndAnIncompleteOneThrows(string parameter, string? value, bool throws)
    {
        var document = new Document();
        // A null value removes the parameter; any other value overwrites it.
        var busduct = SeismicBusduct(document, XYZ.BasisZ, p =>
        {
            if (value is null) p.Remove(parameter);
            else p[parameter] = value;
        });
        // Wrapped in a lambda so Assert.Throws can run the lookup itself. A different 形状 gives
        // null, while a missing or unreadable value for the other parameters throws.
        var find = () => new SeismicBusductRepository(document, new ConnectorRepository(document)).FindById(Id(busduct));

        if (throws) Assert.Throws<InvalidOperationException>(find);
        else Assert.Null(find());
    }

    /// <summary>
    /// The hanger's pitch and length come from the support, its steel and bolt from the nested
    /// members the type selectors pick, and their definitions from the embedded settings.
    /// </summary>
    [Fact]
    public void HangerStrengthParametersComeFromTheSupportAndItsSelectedMembers()
    {
        // Referencing AddinInitializer's type makes its assembly load before the definition
        // repositories are used; the result is discarded.
        _ = typeof(ObteRo.AddinInitializer).Assembly;
        var document = new Document();
        var support = HangerSupport(document);
        var repository = HangerRepository(document);
        var id = Id(support);

        // Support_W1 is stored as 0.6 m converted to internal feet and comes back as 0.6, so the
        // repository converts it back to metres.
        Assert.Equal(0.6, repository.GetHangerBoltPitchForStrengthCalculation(id).Value, 9);
        Assert.Equal(0.9, repository.GetHangerLengthForStrengthCalculation(id).Value, 9);
        // 1.8 is the unit weight of D-2 40×45, the type Support_Htype selects, not the 6.85 of the
        // other nested steel.
        Assert.Equal(1.8, repository.GetHangerUnitWeightForStrengthCalculation(id).Value);
        // These values do not appear anywhere in the document. They come from the steel and bolt
        // definition repositories, looked up through the selected members.
        Assert.Equal(3.69, repository.GetHangerSteelSizeDefinitionForStrengthCalculation(id).SectionModulusX);
        Assert.Equal(2400, repository.GetAllowableBendingStressForStrengthCalculation(
            id, SteelMaterialValueObject.ResolveForSupportStrengthCalculation(), AllowableStressTermEnum.ShortTerm).AllowableBendingStress);
        Assert.Equal(16.0, repository.GetAllowableHangingBoltStressForStrengthCalculation(id, AllowableStressTermEnum.LongTerm).AllowableTensileStress);
        Assert.Equal(58.0, repository.GetHangingBoltForStrengthCalculation(id).Spec.CrossSectionalArea);
    }

    [Theory]
    [InlineData("unset selector")]
    [InlineData("selected type not nested")]
    [InlineData("pitch not a length")]
    [InlineData("bolt size unknown")]
    public void HangerStrengthParametersThrowWhenTheSupportCannotGiveThem(string fault)
    {
        _ = typeof(ObteRo.AddinInitializer).Assembly;
        var document = new Document();
        var support = HangerSupport(document, fault);
        var repository = HangerRepository(document);
        var id = Id(support);

        // Each fault is checked through the getter it breaks: the pitch row reads the pitch, the
        // bolt row reads the bolt, and both selector rows read the unit weight. The object cast
        // gives the switch arms one type.
        Assert.Throws<InvalidOperationException>(() => fault switch
        {
            "pitch not a length" => repository.GetHangerBoltPitchForStrengthCalculation(id),
            "bolt size unknown" => repository.GetHangingBoltForStrengthCalculation(id),
            _ => (object)repository.GetHangerUnitWeightForStrengthCalculation(id),
        });
    }

    /// <summary>
    /// The routing jobs place a joiner from the type whose parameters match the structural values
    /// set from the UI, and read picked joiners back from their parameters.
    /// </summary>
    // A part whose only primary connector is its plug-in box end has no end pair, as it has no
    // primary end for GetPrimaryConnector.
    [Fact]
    public void PartWhosePrimaryIsItsPlugInBoxHasNoEndPair()
    {
        var document = new Document();
        // The first connector is primary and carries "PB". The other two are non-primary ends at
        // +X and -X.
        var symbol = new FamilySymbol(new Family(document, "E-BD_HD", new Category(BuiltInCategory.OST_CableTrayFitting)), "type");
        symbol.AddInstanceConnector(Transform.Identity, true, "PB");
        symbol.AddInstanceConnector(Transform.CreateTranslation(XYZ.BasisX), false);
        symbol.AddInstanceConnector(Transform.CreateTranslation(-XYZ.BasisX), false);
        var part = new FamilyInstance(symbol, Transform.Identity);

        Assert.Null(new ConnectorRepository(document).GetPrimaryAndSecondaryConnectors(new ElementIdValueObject(part.Id.Value)));
    }

    [Fact]
    public void JoinerIsPlacedFromTheMatchingTypeAndReadBack()
    {
        var document = new Document();
        // A second joiner type with Cu-Fe material exists alongside, so Create has to pick by
        // parameters rather than take any type.
        Symbol(document, "E-BD_ELBOW_Cu", "Cu", JoinerParameters("Cu-Fe"));
        var elbow = Symbol(document, "E-BD_ELBOW", "Al", JoinerParameters("Al-Fe"));
        // The primary end faces -X and the secondary end faces +Y, both with plane normal +Z and
        // both at the symbol origin.
        elbow.AddInstanceConnector(Frame(XYZ.Zero, new XYZ(-1, 0, 0), XYZ.BasisZ), true);
        elbow.AddInstanceConnector(Frame(XYZ.Zero, XYZ.BasisY, XYZ.BasisZ));
        var busduct = SeismicBusduct(document, XYZ.BasisZ, _ => { });
        var wiring = new WiringSystemValueObject("3φ3W");
        var material = new MaterialValueObject("Al-Fe");
        var current = new RatedCurrentValueObject("1000");
        var repository = Joiners(document);
        // These values are matched against the types' parameters; Al-Fe matches only the
        // E-BD_ELBOW type.
        repository.SetStructuralParameters(ComponentModel.EBD, wiring, material, current, RatedVoltageValueObject.Default600V);

        var joiner = Modify(document, () => repository.Create(new PositionValueObject(3, 4, 5), JoinerTypeEnum.Elbow));

        var instance = (FamilyInstance)document.GetElement(new ElementId(joiner.Id.Value));
        Assert.Equal(elbow.Id, instance.Symbol.Id);
        Assert.IsType<EbdSstRoutingJoinerEntity>(joiner);
        Assert.Equal((ComponentShape.EbdSstTurnJoiner, "Al"), (joiner.Shape, joiner.TypeName));
        // Both elbow connectors sit at the symbol origin, so the secondary one lands on the
        // requested position.
        Assert.Equal(new PositionValueObject(3, 4, 5), joiner.SecondaryConnector.Origin);

        // A fresh repository reads the joiner back, so the result comes from the element's
        // parameters rather than from the one that created it.
        var picked = Joiners(document).FindById(joiner.Id, -1, wiring, material, current)!;
        Assert.Equal((JoinerTypeEnum.Elbow, joiner.Position), (picked.JoinerType, picked.Position));
        Assert.Equal(material, Joiners(document).FindByConnector(joiner.SecondaryConnector)!.Material);
        // Looking up the busduct's id through the joiner repository gives null rather than an
        // entity.
        Assert.Null(Joiners(document).FindById(Id(busduct), -1, wiring, material, current));

        // The lambda returns 0 only so that Modify's Func<T> has a result type.
        Modify(document, () => { repository.Delete(joiner); return 0; });
        Assert.False(instance.IsValidObject);
        Assert.Null(repository.FindById(joiner.Id, -1, wiring, material, current));
    }

    private static FamilyInstance SeismicBusduct(Document document, XYZ planeNormal, Action<Dictionary<string, object>> change)
    {
        // These defaults form a complete SST busduct; each test's change edits them before the
        // symbol is built.
        var parameters = new Dictionary<string, object>
        {
            ["形状"] = "HD", ["型式"] = "SST", ["配電方式"] = "3φ4W", ["材質"] = "Al-Al",
            ["定格電流"] = 1000.0, ["単位重量"] = 25.5, ["屋外"] = 1, ["FD"] = 10.0,
        };
        change(parameters);
        var symbol = Symbol(document, "SST_HD", "SST 1000A", parameters.ToArray());
        // The ends sit at x = -5 and x = 5 in the symbol, 10 apart, with the primary end facing
        // -X.
        symbol.AddInstanceConnector(Frame(new XYZ(-5, 0, 0), new XYZ(-1, 0, 0), planeNormal), true);
        symbol.AddInstanceConnector(Frame(new XYZ(5, 0, 0), XYZ.BasisX, planeNormal));
        // The instance is translated 5 along X and 12 up.
        return new FamilyInstance(symbol, Transform.CreateTranslation(new XYZ(5, 0, 12)));
    }

    /// <summary>A hanger support with two steel types and a bolt nested; the selectors pick D-2 and M10.</summary>
    private static FamilyInstance HangerSupport(Document document, string fault = "")
    {
        // Both steel types share one family name; only the Support_Htype selector tells them
        // apart.
        var selectedSteel = Symbol(document, "吊り鋼材", "D-2 40×45", new KeyValuePair<string, object>("単位重量（kg/m）", 1.8));
        var otherSteel = Symbol(document, "吊り鋼材", "L-75×75×6", new KeyValuePair<string, object>("単位重量（kg/m）", 6.85));
        // In the bolt-size fault the bolt type name carries W3/8, a size the bolt lookup is
        // expected to reject.
        var bolt = Symbol(document, "吊りボルト", fault == "bolt size unknown" ? "全ネジ W3/8" : "全ネジ M10");
        var support = new FamilyInstance(Symbol(document, "SH01", "吊り支持材"), Transform.Identity);
        // The pitch fault stores a plain integer in place of a length converted to feet.
        support.AddParameter("Support_W1", fault == "pitch not a length" ? (object)600 : Feet(0.6), SpecTypeId.Length);
        support.AddParameter("Support_W2", Feet(0.9), SpecTypeId.Length);
        // Two selector faults: an invalid id, or an existing steel type that is not nested under
        // the support.
        support.AddParameter("Support_Htype", fault switch
        {
            "unset selector" => ElementId.InvalidElementId,
            "selected type not nested" => Symbol(document, "吊り鋼材", "C-100×50×5×7.5").Id,
            _ => selectedSteel.Id,
        });
        support.AddParameter("Support_Btype", bolt.Id);
        // The other steel is nested first, so picking by position would return the wrong member;
        // picking must follow the selector.
        foreach (var nested in new[] { otherSteel, selectedSteel, bolt })
            _ = new FamilyInstance(nested, Transform.Identity) { SuperComponent = support };
        return support;
    }

    /// <summary>
    /// Revit keeps lengths internally in feet, so metre values are converted before they are
    /// stored.
    /// </summary>
    private static double Feet(double meters) => UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);

    private static HangerSupportStrengthParameterRepository HangerRepository(Document document) =>
        new(document, new SteelSizeDefinitionRepository(), new SteelDefinitionRepository(), new BoltSizeDefinitionRepository(), new BoltDefinitionRepository());

    private static KeyValuePair<string, object>[] JoinerParameters(string material) => new Dictionary<string, object>
    {
        ["型式"] = "EBD", ["タイプ"] = "Joiner", ["形状"] = "EbdSstTurnJoiner", ["配電方式"] = "3φ3W",
        ["材質"] = material, ["定格電流"] = "1000", ["定格電圧"] = "600",
    }.ToArray();

    private static JoinerRepository Joiners(Document document) =>
        new(document, new ComponentShapeReader(document), new ConnectorRepository(document));

    /// <summary>
    /// Every call creates its own Family under generic models, even when the family name repeats.
    /// </summary>
    private static FamilySymbol Symbol(Document document, string familyName, string typeName, params KeyValuePair<string, object>[] parameters)
    {
        var symbol = new FamilySymbol(new Family(document, familyName, new Category(BuiltInCategory.OST_GenericModel)), typeName);
        foreach (var (name, value) in parameters)
        {
            if (InstanceParameterNames.Contains(name)) symbol.AddInstanceParameter(name, value);
            else symbol.AddParameter(name, value);
        }
        return symbol;
    }

    /// <summary>
    /// BasisZ is the direction the connector faces and BasisX its plane normal; BasisY completes
    /// the frame as Z × X.
    /// </summary>
    private static Transform Frame(XYZ origin, XYZ basisZ, XYZ basisX)
    {
        var frame = Transform.Identity;
        frame.Origin = origin;
        frame.BasisZ = basisZ;
        frame.BasisX = basisX;
        frame.BasisY = basisZ.CrossProduct(basisX);
        return frame;
    }

    /// <summary>
    /// Starts a transaction, runs the change and commits before returning its result.
    /// </summary>
    private static T Modify<T>(Document document, Func<T> change)
    {
        using var transaction = new Transaction(document, "modify");
        transaction.Start();
        var result = change();
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// Wraps the element's numeric id in the domain id type that the repositories take.
    /// </summary>
    private static ElementIdValueObject Id(Element element) => new(element.Id.Value);
}
