/*
 * Selects and connects connectors on a PJ family instance. Connectors whose Description equals
 * "PB", ignoring case, are treated as PB outlets, and the rest as bus candidates. Callers split
 * connectors with TryGetPjConnectors and then choose or rank PB outlets by their direction from
 * the instance centre relative to a preview front direction. TryConnectPjToPb then links a chosen
 * outlet to a PB instance and reports failures as warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling;

internal sealed class PjConnectorSelector
{
    /// <summary>
    /// Fails with a short log naming the reason when there is no connector set, no connectors, no
    /// bus candidate or no PB connector. The bus connector is the first primary non-PB connector,
    /// otherwise the first non-PB one.
    /// </summary>
    public bool TryGetPjConnectors(FamilyInstance pjInstance, out Connector? pjBusConnector, out List<Connector> pjPbConnectors, out string log)
    {
        pjBusConnector = null;
        pjPbConnectors = new List<Connector>();
        log = string.Empty;

        ConnectorSet? connectorSet = pjInstance.MEPModel?.ConnectorManager?.Connectors;
        if (connectorSet == null)
        {
            log = "ConnectorSet null";
            return false;
        }

        List<Connector> connectors = connectorSet.Cast<Connector>().ToList();
        if (connectors.Count == 0)
        {
            log = "Connectors 0";
            return false;
        }

        List<Connector> busCandidates = connectors.Where(connector => !string.Equals(connector.Description, "PB", StringComparison.OrdinalIgnoreCase)).ToList();
        List<Connector> pbCandidates = connectors.Where(connector => string.Equals(connector.Description, "PB", StringComparison.OrdinalIgnoreCase)).ToList();
        Connector? busConnector = busCandidates.FirstOrDefault(connector => connector.GetMEPConnectorInfo().IsPrimary) ?? busCandidates.FirstOrDefault();

        if (busConnector == null || pbCandidates.Count == 0)
        {
            log = $"bus:{(busConnector == null ? "null" : "ok")} pbCount:{pbCandidates.Count}";
            return false;
        }

        pjBusConnector = busConnector;
        pjPbConnectors = pbCandidates;
        log = $"bus:ok pbCount:{pbCandidates.Count}";
        return true;
    }

    /// <summary>
    /// Picks the PB connector whose unit direction from the centre has the largest dot product with
    /// the front direction. Connectors sitting at the centre are skipped, so the result can be
    /// false even for a non-empty list.
    /// </summary>
    public bool TrySelectPjPbConnectorByPreviewSide(FamilyInstance pjInstance, IReadOnlyList<Connector> pbConnectors, XYZ previewFrontDirection, out Connector? selected)
    {
        selected = null;
        if (pbConnectors.Count == 0)
            return false;

        XYZ pjCenter = GetPjCenter(pjInstance);
        double bestDot = double.NegativeInfinity;
        foreach (Connector connector in pbConnectors)
        {
            XYZ delta = connector.Origin - pjCenter;
            if (delta.IsZeroLength())
                continue;
            double dot = delta.Normalize().DotProduct(previewFrontDirection);
            if (dot > bestDot)
            {
                bestDot = dot;
                selected = connector;
            }
        }

        return selected != null;
    }

    /// <summary>
    /// With a usable lateral direction, connectors are ranked by lateral alignment, then front
    /// alignment, then greater distance; otherwise by front alignment, then distance. Connectors at
    /// the centre have no direction and are appended last in input order. For example, with front
    /// +Y, connectors at +Y and -X get dots of 1 and 0, so +Y comes first.
    /// </summary>
    public IReadOnlyList<Connector> OrderPjPbConnectorsByPreviewSide(FamilyInstance pjInstance, IReadOnlyList<Connector> pbConnectors, XYZ previewFrontDirection, XYZ? lateralPreferenceDirection = null)
    {
        ArgumentNullException.ThrowIfNull(pjInstance);
        ArgumentNullException.ThrowIfNull(pbConnectors);

        if (pbConnectors.Count == 0)
            return Array.Empty<Connector>();

        XYZ pjCenter = GetPjCenter(pjInstance);
        var directional = new List<(Connector connector, double frontDot, double lateralDot, double distance)>();
        var zeroLength = new List<Connector>();

        foreach (Connector connector in pbConnectors)
        {
            XYZ delta = connector.Origin - pjCenter;
            if (delta.IsZeroLength())
            {
                zeroLength.Add(connector);
                continue;
            }

            XYZ normalized = delta.Normalize();
            double frontDot = normalized.DotProduct(previewFrontDirection);
            double lateralDot = 0.0;
            // A zero-length lateral vector counts as absent, so it is never normalized.
            if (lateralPreferenceDirection != null && !lateralPreferenceDirection.IsZeroLength())
                lateralDot = normalized.DotProduct(lateralPreferenceDirection.Normalize());
            directional.Add((connector, frontDot, lateralDot, delta.GetLength()));
        }

        IOrderedEnumerable<(Connector connector, double frontDot, double lateralDot, double distance)> ordered = lateralPreferenceDirection != null && !lateralPreferenceDirection.IsZeroLength()
            ? directional.OrderByDescending(item => item.lateralDot).ThenByDescending(item => item.frontDot).ThenByDescending(item => item.distance)
            : directional.OrderByDescending(item => item.frontDot).ThenByDescending(item => item.distance);

        var candidates = new List<Connector>();
        candidates.AddRange(ordered.Select(item => item.connector));
        candidates.AddRange(zeroLength);
        return candidates;
    }

    public bool TryConnectPjToPb(Connector pjPbConnector, FamilyInstance pbInstance, ICollection<string> warnings, string contextLabel)
    {
        if (pbInstance.MEPModel == null)
        {
            warnings.Add($"PB: MEPModel が無いため接続できませんでした。{contextLabel}");
            return false;
        }

        List<Connector> pbConnectorCandidates = pbInstance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
        if (pbConnectorCandidates.Count == 0)
        {
            warnings.Add($"PB: コネクタが無いため接続できませんでした。{contextLabel}");
            return false;
        }

        List<Connector> preferredPbConnectors = pbConnectorCandidates
            .Where(connector => string.Equals(connector.Description, "PB", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // If the PB instance labels no connector "PB", every connector becomes a candidate.
        if (preferredPbConnectors.Count == 0)
        {
            preferredPbConnectors = pbConnectorCandidates;
        }

        string? lastError = null;
        // The nearest candidates are tried first. A ConnectTo exception moves on to the next
        // candidate, and only the last error message is kept for the warning.
        foreach (Connector pbConnectorCandidate in preferredPbConnectors.OrderBy(connector => connector.Origin.DistanceTo(pjPbConnector.Origin)))
        {
            try
            {
                pjPbConnector.ConnectTo(pbConnectorCandidate);
                return true;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        warnings.Add($"PB: ConnectTo に失敗しました。{contextLabel} Error:{lastError ?? "candidate connectors exhausted"}");
        return false;
    }

    /// <summary>
    /// The centre estimate falls back in order: location point, average of connector origins,
    /// bounding box midpoint, then the origin.
    /// </summary>
    private XYZ GetPjCenter(FamilyInstance pjInstance)
    {
        if (pjInstance.Location is LocationPoint locationPoint)
            return locationPoint.Point;

        if (pjInstance.MEPModel != null)
        {
            var connectors = pjInstance.MEPModel.ConnectorManager.Connectors.Cast<Connector>().ToList();
            if (connectors.Count > 0)
            {
                double sumX = 0.0;
                double sumY = 0.0;
                double sumZ = 0.0;
                foreach (Connector connector in connectors)
                {
                    sumX += connector.Origin.X;
                    sumY += connector.Origin.Y;
                    sumZ += connector.Origin.Z;
                }
                int count = connectors.Count;
                // For example, connectors at (0,0,0) and (2,4,0) average to (1,2,0).
                return new XYZ(sumX / count, sumY / count, sumZ / count);
            }
        }

        BoundingBoxXYZ? bbox = pjInstance.get_BoundingBox(null);
        if (bbox == null)
            return XYZ.Zero;
        return (bbox.Min + bbox.Max) * 0.5;
    }
}
