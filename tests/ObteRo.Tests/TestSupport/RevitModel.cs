using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Utils;

namespace ObteRo.Tests.TestSupport;

/// <summary>
/// Stand-in documents with busduct-like families: the type parameters the routing readers look
/// for, and run ends that follow the instance's Length1 (primary at the start facing back, the
/// secondary at the end facing on; BasisX up).
/// </summary>
internal static class RevitModel
{
    /// <summary>A document shown in a UIApplication that RevitApi and the commands use.</summary>
    public static UIApplication Host(Document document)
    {
        var uiapp = new UIApplication(document);
        RevitApi.Uiapp = uiapp;
        TaskDialog.Shown.Clear();
        TaskDialog.Answers.Clear();
        return uiapp;
    }

    /// <summary>A type of the family <paramref name="familyName"/> (型式 EBD, 3φ3W, Al-Fe, 1000 A, 600 V).</summary>
    public static FamilySymbol Symbol(Document document, string familyName, string type, string shape)
    {
        var symbol = new FamilySymbol(new Family(document, familyName, new Category(BuiltInCategory.OST_CableTrayFitting)), "600V 3φ3W 1000A (Al-Fe)");
        symbol.AddParameter("型式", "EBD");
        symbol.AddParameter("タイプ", type);
        symbol.AddParameter("形状", shape);
        symbol.AddParameter("配電方式", "3φ3W");
        symbol.AddParameter("材質", "Al-Fe");
        symbol.AddParameter("定格電流", "1000");
        symbol.AddParameter("定格電圧", "600");
        return symbol;
    }

    /// <summary>A straight run type (HD) whose two ends sit at ±Length1/2 on local X.</summary>
    public static FamilySymbol BusductSymbol(Document document, string familyName = "E-BD_HD")
    {
        var symbol = Symbol(document, familyName, "Duct", "HD");
        symbol.AddInstanceParameter("Length1", 1.0, SpecTypeId.Length);
        End(symbol, -1, true);
        End(symbol, 1, false);
        return symbol;
    }

    /// <summary>A joiner type (PJ) with two ends facing ∓X at its origin.</summary>
    public static FamilySymbol JoinerSymbol(Document document, string familyName = "E-BD_PJ")
    {
        var symbol = Symbol(document, familyName, "Joiner", "PJ");
        symbol.AddInstanceConnector(Frame(XYZ.Zero, -1), true);
        symbol.AddInstanceConnector(Frame(XYZ.Zero, 1), false);
        return symbol;
    }

    /// <summary>A joiner type of shape <paramref name="shape"/> at its origin: primary end facing -X, secondary end facing <paramref name="secondaryOut"/> (horizontal, or up with <paramref name="secondaryUp"/> -X).</summary>
    public static FamilySymbol JoinerSymbol(Document document, string shape, XYZ secondaryOut, XYZ? secondaryUp = null)
    {
        var symbol = Symbol(document, "E-BD_" + shape, "Joiner", shape);
        symbol.AddInstanceConnector(Frame(XYZ.Zero, -1), true);
        var end = Transform.Identity;
        end.BasisX = secondaryUp ?? XYZ.BasisZ;
        end.BasisZ = secondaryOut;
        end.BasisY = secondaryOut.CrossProduct(end.BasisX);
        symbol.AddInstanceConnector(end, false);
        return symbol;
    }

    /// <summary>A unit type of shape <paramref name="shape"/> (高さ 700 mm): primary end at its origin facing -X, secondary end Length2 up (local +Z) facing +Y.</summary>
    public static FamilySymbol UnitSymbol(Document document, string shape)
    {
        var symbol = Symbol(document, "E-BD_" + shape, "Unit", shape);
        symbol.AddParameter("高さ", 700 / 304.8, SpecTypeId.Length);
        symbol.AddInstanceParameter("Length2", 1.0, SpecTypeId.Length);
        var start = Frame(XYZ.Zero, -1);
        start.BasisX = -XYZ.BasisY;
        start.BasisY = XYZ.BasisZ;
        symbol.AddInstanceConnector(start, true);
        symbol.AddInstanceConnector(Transform.Identity, false).LocalFromOwner = owner =>
        {
            var end = Transform.CreateTranslation(new XYZ(0, 0, owner.LookupParameter("Length2").AsDouble()));
            end.BasisX = -XYZ.BasisX;
            end.BasisZ = XYZ.BasisY;
            end.BasisY = XYZ.BasisZ;
            return end;
        };
        return symbol;
    }

    /// <summary>A run of <paramref name="symbol"/> from <paramref name="start"/> along +X.</summary>
    public static FamilyInstance Busduct(FamilySymbol symbol, XYZ start, double length)
    {
        var busduct = new FamilyInstance(symbol, Transform.CreateTranslation(start + new XYZ(length / 2, 0, 0)));
        using var transaction = new Transaction(symbol.Document, "Length1");
        transaction.Start();
        busduct.LookupParameter("Length1").Set(length);
        transaction.Commit();
        return busduct;
    }

    /// <summary>The one element of type <typeparamref name="T"/> whose bounding box holds <paramref name="point"/> (for picks on elements a command draws).</summary>
    public static T ElementAt<T>(Document document, XYZ point) where T : Element =>
        new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().Single(e => e.get_BoundingBox(null) is { } box
            && point.X >= box.Min.X && point.Y >= box.Min.Y && point.Z >= box.Min.Z && point.X <= box.Max.X && point.Y <= box.Max.Y && point.Z <= box.Max.Z);

    /// <summary>Connects each part's last end (by connector id) to the next part's first end.</summary>
    public static void Chain(params FamilyInstance[] parts)
    {
        using var transaction = new Transaction(parts[0].Document, "Connect");
        transaction.Start();
        for (int i = 0; i + 1 < parts.Length; i++)
            End(parts[i], last: true).ConnectTo(End(parts[i + 1], last: false));
        transaction.Commit();
    }

    private static Connector End(FamilyInstance part, bool last)
    {
        var ends = part.MEPModel.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Id).ToList();
        return last ? ends[^1] : ends[0];
    }

    /// <summary>The document's family instances in creation order as "shape fromX-toX" (shape = family name after "E-BD_").</summary>
    public static string[] Route(Document document) =>
        Parts(document).Select(p => $"{p.Symbol.Family.Name[5..]} {Ends(p)[0].X:0.###}-{Ends(p)[^1].X:0.###}").ToArray();

    /// <summary>As <see cref="Route"/> for routes that turn in plan: "shape fromX,fromY-toX,toY".</summary>
    public static string[] PlanRoute(Document document) =>
        Parts(document).Select(p => $"{p.Symbol.Family.Name[5..]} {Ends(p)[0].X:0.###},{Ends(p)[0].Y:0.###}-{Ends(p)[^1].X:0.###},{Ends(p)[^1].Y:0.###}").ToArray();

    /// <summary>Connectors of the document's family instances that are connected to nothing.</summary>
    public static int FreeEnds(Document document) =>
        Parts(document).Sum(p => p.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Count(c => !c.IsConnected));

    private static IEnumerable<FamilyInstance> Parts(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>();

    /// <summary>World origins of an element's connectors, by connector id.</summary>
    public static XYZ[] Ends(Element element) =>
        ((FamilyInstance)element).MEPModel.ConnectorManager.Connectors.Cast<Connector>().OrderBy(c => c.Id).Select(c => c.Origin).ToArray();

    private static void End(FamilySymbol symbol, int side, bool primary) =>
        symbol.AddInstanceConnector(Frame(XYZ.Zero, side), primary).LocalFromOwner =
            owner => Frame(new XYZ(side * owner.LookupParameter("Length1").AsDouble() / 2, 0, 0), side);

    private static Transform Frame(XYZ origin, int side)
    {
        var t = Transform.Identity;
        t.Origin = origin;
        t.BasisX = XYZ.BasisZ;
        t.BasisZ = new XYZ(side, 0, 0);
        t.BasisY = t.BasisZ.CrossProduct(t.BasisX);
        return t;
    }
}
