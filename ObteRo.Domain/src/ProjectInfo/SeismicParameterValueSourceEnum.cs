namespace ObteRo.Domain.ProjectInfo;

/// <summary>
/// Records where a value came from; None, the default, means it has no source.
/// </summary>
public enum SeismicParameterValueSourceEnum
{
    None,
    Project,
    Default,
    // Same values under the names other parts use.
    Ui = None,
    Invalid = Default,
}
