namespace ObteRo.Domain.Ceiling;

/// <summary>
/// Kinds of element that can act as a ceiling. The *Element names are the same values under the
/// names the category map uses.
/// </summary>
public enum CeilingCandidateElementKind
{
    Floor,
    Ceiling,
    Roof,
    FloorElement = Floor,
    CeilingElement = Ceiling,
    RoofElement = Roof,
}
