/*
 * Holds helpers for bus duct family instances. They read connectors from the MEP model, pick the
 * one nearest a point with unconnected connectors preferred, move an instance so a connector lands
 * on a target point, connect two instances at their nearest connectors, and rotate an instance so
 * its connector direction matches a segment. Move and connect failures go to a warnings collection
 * under a caller prefix, while rotation returns silently when it cannot find a direction.
 */
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling;

/// <summary>Busduct 系ファミリのコネクタ探索、接続、回転を担当するサービス。</summary>
internal sealed class BusDuctRiserConnectorService
{
    private readonly Document _doc;

    public BusDuctRiserConnectorService(Document doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    /// <summary>インスタンスが持つ全コネクタを、新しい変数に確実にコピーして取得する。</summary>
    public bool TryGetConnectors(FamilyInstance instance, out List<Connector> connectors)
    {
        // connectors is never null on return. The result is false when there is no MEP model, no
        // connector set, or an empty set.
        connectors = new List<Connector>();
        var mepModel = instance.MEPModel;
        if (mepModel == null) return false;

        var connectorSet = mepModel.ConnectorManager.Connectors;
        if (connectorSet == null) return false;

        var workingConnectors = new List<Connector>();
        foreach (Connector connector in connectorSet)
        {
            workingConnectors.Add(connector);
        }

        connectors = workingConnectors;
        return connectors.Count > 0;
    }

    /// <summary>指定した点に最も近い未接続コネクタを優先して返す。全滅時は最短のものを返す。</summary>
    public Connector FindBestConnector(IReadOnlyList<Connector> connectors, XYZ nearPoint)
    {
        // Keeps two running minima: one over all connectors and one over unconnected ones. A
        // connected connector at distance 1 loses to an unconnected one at distance 3. Ties keep
        // the earlier connector, and an empty list yields null.
        Connector? bestUnconn = null;
        double bestDistUnconn = double.MaxValue;

        Connector? bestAny = null;
        double bestDistAny = double.MaxValue;

        foreach (var c in connectors)
        {
            var d = c.Origin.DistanceTo(nearPoint);
            if (d < bestDistAny)
            {
                bestDistAny = d;
                bestAny = c;
            }
            if (!c.IsConnected && d < bestDistUnconn)
            {
                bestDistUnconn = d;
                bestUnconn = c;
            }
        }
        return bestUnconn ?? bestAny!;
    }

    /// <summary>指定した要素から、指定した点に最も近いコネクタを取得する。</summary>
    public bool TryGetClosestConnector(FamilyInstance instance, XYZ nearPoint, out Connector? connector)
    {
        connector = null;
        // No connectors gives false; otherwise the preferred-unconnected rule decides which
        // connector is returned.
        if (!TryGetConnectors(instance, out var connectors)) return false;
        var best = FindBestConnector(connectors, nearPoint);
        if (best == null) return false;
        connector = best;
        return true;
    }

    /// <summary>指定点にコネクタ原点を合わせる。</summary>
    public void TryMoveToAlignConnectorOrigin(
        FamilyInstance instance, 
        Connector connector, 
        XYZ targetPoint, 
        ICollection<string> warnings, 
        string warningPrefix)
    {
        // The whole instance is translated by the offset from the connector to the target, with no
        // rotation; a zero offset skips the move.
        var delta = targetPoint - connector.Origin;
        if (delta.IsZeroLength()) return;

        try
        {
            ElementTransformUtils.MoveElement(_doc, instance.Id, delta);
        }
        catch (Exception ex)
        {
            warnings.Add(warningPrefix + " " + ex.Message);
        }
    }

    /// <summary>近傍コネクタ同士を接続する。</summary>
    public void TryConnectByClosestConnectors(
        FamilyInstance from,
        FamilyInstance to,
        XYZ nearPoint,
        ICollection<string> warnings,
        string warningPrefix)
    {
        if (!TryGetConnectors(from, out var fromConnectors))
        {
            warnings.Add($"{warningPrefix} 接続元のコネクタが取得できません。ElementId: {from.Id.Value}");
            return;
        }

        if (!TryGetConnectors(to, out var toConnectors))
        {
            warnings.Add($"{warningPrefix} 接続先のコネクタが取得できません。ElementId: {to.Id.Value}");
            return;
        }

        // Both ends are picked against the same point, which assumes the two instances meet near
        // it.
        var fromConnector = FindBestConnector(fromConnectors, nearPoint);
        var toConnector = FindBestConnector(toConnectors, nearPoint);

        if (fromConnector == null || toConnector == null)
        {
            warnings.Add($"{warningPrefix} コネクタを特定できません。From: {from.Id.Value} / To: {to.Id.Value}");
            return;
        }

        try
        {
            // A failed connection only adds a prefixed warning; no exception reaches the caller.
            fromConnector.ConnectTo(toConnector);
        }
        catch (Exception ex)
        {
            warnings.Add(warningPrefix + " " + ex.Message);
        }
    }

    /// <summary>指定要素の最寄りコネクタを指定点へ移動して揃える。</summary>
    public void TryAlignClosestConnectorToPoint(
        FamilyInstance instance,
        XYZ nearPoint,
        XYZ targetPoint,
        ICollection<string> warnings,
        string warningPrefix)
    {
        if (!TryGetConnectors(instance, out var connectors))
        {
            warnings.Add($"{warningPrefix} コネクタが取得できません。ElementId: {instance.Id.Value}");
            return;
        }

        // The connector nearest nearPoint, not nearest targetPoint, is the one moved onto
        // targetPoint.
        var connector = FindBestConnector(connectors, nearPoint);
        if (connector == null)
        {
            warnings.Add($"{warningPrefix} コネクタを特定できません。ElementId: {instance.Id.Value}");
            return;
        }

        TryMoveToAlignConnectorOrigin(instance, connector, targetPoint, warnings, warningPrefix);
    }

    /// <summary>指定された方向にファミリーを回転させる。</summary>
    public void TryRotateToDirection(FamilyInstance instance, XYZ start, XYZ end)
    {
        if (instance.Location == null) return;

        var mepModel = instance.MEPModel;
        if (mepModel == null) return;

        var connectorSet = mepModel.ConnectorManager.Connectors;
        var connectors = new List<Connector>();
        foreach (Connector connector in connectorSet)
        {
            connectors.Add(connector);
        }
        if (connectors.Count == 0) return;

        XYZ currentDir;
        // With two or more connectors the direction runs from the first primary connector to the
        // first non-primary one. If either is missing, the method does nothing.
        if (connectors.Count >= 2)
        {
            // コネクタが2つ以上ある場合、プライマリからセカンダリへの方向を計算
            var primary = connectors.FirstOrDefault(c => c.GetMEPConnectorInfo().IsPrimary);
            var secondary = connectors.FirstOrDefault(c => !c.GetMEPConnectorInfo().IsPrimary);

            if (primary is null || secondary is null)
            {
                return;
            }

            currentDir = (secondary.Origin - primary.Origin).Normalize();
        }
        else
        {
            // 1つしかない場合は、コネクタの座標系のZ軸（基本的にはコネクタが指し示す方向）を使用
            currentDir = connectors[0].CoordinateSystem.BasisZ;
            if (currentDir.IsZeroLength()) return;
            currentDir = currentDir.Normalize();
        }

        var targetDir = (end - start).Normalize();
        // AngleTo gives an angle from 0 to π, and an angle of zero means the instance is already
        // aligned.
        var angle = currentDir.AngleTo(targetDir);
        if (Math.Abs(angle) < 1e-9) return;

        var axis = currentDir.CrossProduct(targetDir);
        // Opposite directions have a zero cross product, so a perpendicular axis is chosen and the
        // turn is π.
        var rotationAxis = axis.IsZeroLength()
            ? ChoosePerpendicularAxis(currentDir)
            : axis.Normalize();

        // The pivot is the start–end midpoint, which is where the factory places each segment.
        var mid = (start + end) / 2.0;
        var rotationLine = Line.CreateBound(mid, mid + rotationAxis);
        instance.Location.Rotate(rotationLine, angle);
    }

    private XYZ ChoosePerpendicularAxis(XYZ direction)
    {
        var normalizedDirection = direction.Normalize();
        // Z is crossed with the direction unless the direction is within about 26 degrees of
        // vertical (|dot| ≥ 0.9), in which case X is used instead.
        var fallback = Math.Abs(normalizedDirection.DotProduct(XYZ.BasisZ)) < 0.9
            ? XYZ.BasisZ
            : XYZ.BasisX;

        var perpendicular = normalizedDirection.CrossProduct(fallback);
        if (perpendicular.IsZeroLength())
        {
            return XYZ.BasisY;
        }

        return perpendicular.Normalize();
    }
}
