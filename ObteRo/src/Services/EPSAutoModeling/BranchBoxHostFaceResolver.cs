/*
 * Picks planar faces of a family instance's solids as host faces for a connector and returns their
 * references ordered best first. FindHostFaces derives two target directions, one from the
 * connector's coordinate system and one from the rotation step, and ranks faces against each
 * through FindHostFacesByNormal. It then appends the single face nearest the connector origin.
 * Results from all passes are merged in order and deduplicated by stable representation, so a face
 * keeps the position of the earliest pass that found it. Every pass walks the geometry again
 * through EnumeratePlanarFaces.
 */
namespace ObteRo.Services.EPSAutoModeling;

using Autodesk.Revit.DB;

internal sealed class BranchBoxHostFaceResolver
{
    /// <summary>
    /// Applied to the absolute dot product of the connector's BasisY and world Y: above 0.9 (about
    /// 25 degrees or less), BasisZ is used instead.
    /// </summary>
    private const double HorizontalThreshold = 0.9;
    /// <summary>
    /// A face is kept only if its unit normal has at least this dot product with the target. A 45
    /// degree tilt (0.707) passes; 50 degrees (0.643) is dropped.
    /// </summary>
    private const double NormalDotThreshold = 0.7;
    private const double OutsideDotPenalty = 0.5;
    private const double OutsideDistancePenalty = 1.0;

    /// <summary>
    /// Returns the top-ranked face, or null when FindHostFaces finds nothing.
    /// </summary>
    public Reference? FindHostFace(
        FamilyInstance pjInstance,
        Connector pjConnector,
        int rotationStep,
        bool prioritizeConnectorDirection = false)
    {
        return FindHostFaces(
                pjInstance,
                pjConnector,
                rotationStep,
                prioritizeConnectorDirection)
            .FirstOrDefault();
    }

    public IReadOnlyList<Reference> FindHostFaces(
        FamilyInstance pjInstance,
        Connector pjConnector,
        int rotationStep,
        bool prioritizeConnectorDirection = false)
    {
        ArgumentNullException.ThrowIfNull(pjInstance);
        ArgumentNullException.ThrowIfNull(pjConnector);

        // ComputeReferences is needed so that each face's Reference is filled in for the returned
        // list. Non-visible objects are included so hidden solids are searched too.
        Options options = new()
        {
            ComputeReferences = true,
            IncludeNonVisibleObjects = true,
            DetailLevel = ViewDetailLevel.Fine
        };

        GeometryElement? geometry = pjInstance.get_Geometry(options);
        if (geometry == null)
        {
            return Array.Empty<Reference>();
        }

        // A zero-length BasisY gives an empty result rather than a default direction.
        if (!TryNormalize(pjConnector.CoordinateSystem.BasisY, out XYZ connectorDirection))
        {
            return Array.Empty<Reference>();
        }

        // For example, a BasisY of (0, 0.95, 0.31) gives |0.95| > 0.9, so BasisZ becomes the
        // fallback normal.
        XYZ fallbackBasis = Math.Abs(connectorDirection.DotProduct(XYZ.BasisY)) > HorizontalThreshold
            ? pjConnector.CoordinateSystem.BasisZ
            : pjConnector.CoordinateSystem.BasisY;

        if (!TryNormalize(fallbackBasis, out XYZ fallbackNormal))
        {
            return Array.Empty<Reference>();
        }

        // Steps 0 to 3 give fixed vectors. Any other step reuses fallbackNormal, so both passes
        // below search the same direction and the second adds nothing new.
        XYZ previewFixedNormal = ResolvePreviewFixedNormal(rotationStep, fallbackNormal);

        List<Reference> references = new();

        // Only the order of the two passes changes. Whichever normal runs first puts its matches
        // ahead in the result.
        if (prioritizeConnectorDirection)
        {
            foreach (Reference candidate in FindHostFacesByNormal(
                         geometry,
                         pjConnector.Origin,
                         fallbackNormal))
            {
                if (!ContainsEquivalentReference(references, candidate, pjInstance.Document))
                {
                    references.Add(candidate);
                }
            }

            foreach (Reference candidate in FindHostFacesByNormal(
                         geometry,
                         pjConnector.Origin,
                         previewFixedNormal))
            {
                if (!ContainsEquivalentReference(references, candidate, pjInstance.Document))
                {
                    references.Add(candidate);
                }
            }
        }
        else
        {
            foreach (Reference candidate in FindHostFacesByNormal(
                         geometry,
                         pjConnector.Origin,
                         previewFixedNormal))
            {
                if (!ContainsEquivalentReference(references, candidate, pjInstance.Document))
                {
                    references.Add(candidate);
                }
            }

            foreach (Reference candidate in FindHostFacesByNormal(
                         geometry,
                         pjConnector.Origin,
                         fallbackNormal))
            {
                if (!ContainsEquivalentReference(references, candidate, pjInstance.Document))
                {
                    references.Add(candidate);
                }
            }
        }

        // Added last and only when absent, so it can be returned even if no face met the normal
        // threshold.
        Reference? nearestFace = TryFindClosestPlanarFace(geometry, pjConnector.Origin);
        if (nearestFace != null && !ContainsEquivalentReference(references, nearestFace, pjInstance.Document))
        {
            references.Add(nearestFace);
        }

        return references;
    }

    private IReadOnlyList<Reference> FindHostFacesByNormal(
        GeometryElement geometry,
        XYZ origin,
        XYZ targetNormal)
    {
        // The zero check matters because (1,0,1)-style targets arrive unnormalized. Normalizing
        // here makes the dot product a true cosine.
        if (geometry == null || targetNormal.IsZeroLength())
        {
            return Array.Empty<Reference>();
        }

        XYZ normalizedTarget = targetNormal.Normalize();
        List<(PlanarFace Face, double Score, double Distance)> scoredFaces = new();

        foreach (PlanarFace face in EnumeratePlanarFaces(geometry))
        {
            XYZ faceNormal = face.FaceNormal;
            if (!TryNormalize(faceNormal, out XYZ normalizedFace))
            {
                continue;
            }

            double dot = normalizedFace.DotProduct(normalizedTarget);
            if (dot < NormalDotThreshold)
            {
                continue;
            }

            // When the origin cannot be projected onto the face, the distance falls back to the
            // absolute distance from the origin to the face's plane, and no outside penalty is
            // applied.
            IntersectionResult? intersection = face.Project(origin);
            if (intersection == null)
            {
                double fallbackPenalty = Math.Abs(normalizedFace.DotProduct(origin - face.Origin));
                scoredFaces.Add((face, dot, fallbackPenalty));
                continue;
            }

            double distance = origin.DistanceTo(intersection.XYZPoint);
            bool inside = true;
            // An exception from IsInside is treated as inside, so the face keeps its full score.
            try
            {
                inside = face.IsInside(intersection.UVPoint);
            }
            catch
            {
                inside = true;
            }

            // A face with dot 0.9 whose projection lands outside its boundary scores 0.4. It ranks
            // below an inside face scoring 0.75, but it is still returned.
            double adjustedScore = inside ? dot : dot - OutsideDotPenalty;
            scoredFaces.Add((face, adjustedScore, distance));
        }

        List<Reference> references = new();
        // Ordered by score descending, then by distance ascending. Two faces at 0.8 sit 0.5 and
        // 2.0 away, so the 0.5 face comes first.
        references.AddRange(scoredFaces
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Distance)
            .Select(candidate => candidate.Face.Reference));

        return references;
    }

    private bool ContainsEquivalentReference(
        IReadOnlyList<Reference> references,
        Reference candidate,
        Document document)
    {
        // Equality is by stable-representation string, not object identity. Every existing
        // reference is converted again on each check, so the cost grows with list size.
        string targetRepresentation = candidate.ConvertToStableRepresentation(document);
        return references.Any(existing => existing.ConvertToStableRepresentation(document) == targetRepresentation);
    }

    private bool TryNormalize(XYZ vector, out XYZ normalized)
    {
        if (vector.IsZeroLength())
        {
            normalized = XYZ.Zero;
            return false;
        }

        normalized = vector.Normalize();
        return true;
    }

    private XYZ ResolvePreviewFixedNormal(int rotationStep, XYZ fallbackConnectorDirection)
    {
        // A step outside 0 to 3, negatives included, falls through to the supplied direction.
        return rotationStep switch
        {
            0 => new XYZ(1, 0, 1),
            1 => new XYZ(0, 0, -1),
            2 => new XYZ(1, 0, -1),
            3 => new XYZ(0, 0, 1),
            _ => fallbackConnectorDirection
        };
    }

    private Reference? TryFindClosestPlanarFace(
        GeometryElement geometry,
        XYZ origin)
    {
        if (geometry == null)
        {
            return null;
        }

        PlanarFace? bestFace = null;
        // The score is a distance, so lower is better. A face is kept only on a strictly smaller
        // score, so the first face wins ties.
        double bestScore = double.MaxValue;

        foreach (PlanarFace face in EnumeratePlanarFaces(geometry))
        {
            IntersectionResult? intersection = null;
            try
            {
                // A throwing Project is handled like a null projection and falls to the
                // plane-distance branch. A face with a zero normal is skipped.
                intersection = face.Project(origin);
            }
            catch
            {
                intersection = null;
            }

            double score;
            bool inside = true;
            if (intersection != null)
            {
                score = origin.DistanceTo(intersection.XYZPoint);
                try
                {
                    inside = face.IsInside(intersection.UVPoint);
                }
                catch
                {
                    inside = true;
                }
            }
            else if (TryNormalize(face.FaceNormal, out XYZ normalized))
            {
                score = Math.Abs(normalized.DotProduct(origin - face.Origin));
            }
            else
            {
                continue;
            }

            // The penalty is added in length units. An outside face 0.3 away scores 1.3 and loses
            // to an inside face 1.0 away.
            if (!inside)
            {
                score += OutsideDistancePenalty;
            }

            if (score < bestScore)
            {
                bestScore = score;
                bestFace = face;
            }
        }

        return bestFace?.Reference;
    }

    /// <summary>
    /// This is a lazy iterator that descends exactly one level into geometry instances. It yields
    /// only planar faces of solids, so curves, meshes and curved faces are never scored.
    /// </summary>
    private IEnumerable<PlanarFace> EnumeratePlanarFaces(GeometryElement geometry)
    {
        foreach (GeometryObject geometryObject in geometry)
        {
            if (geometryObject is GeometryInstance instance)
            {
                foreach (GeometryObject instanceObject in instance.GetInstanceGeometry())
                {
                    if (instanceObject is Solid solid)
                    {
                        foreach (Face solidFace in solid.Faces)
                        {
                            if (solidFace is PlanarFace planarFace)
                            {
                                yield return planarFace;
                            }
                        }
                    }
                }

                continue;
            }

            if (geometryObject is Solid solid2)
            {
                foreach (Face solidFace in solid2.Faces)
                {
                    if (solidFace is PlanarFace planarFace)
                    {
                        yield return planarFace;
                    }
                }
            }
        }
    }
}
