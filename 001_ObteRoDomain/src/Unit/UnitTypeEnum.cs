namespace ObteRo.Domain.Unit
{
    /// <summary>
    /// The members are shape codes for route segments; callers of Create choose one.
    /// </summary>
    public enum UnitTypeEnum
    {
        HLVLUR,
        HLVLUL,
        VZU,
        HZU,
        HLVLR,
        HLVLL,
        VZ,
        HZ
    }
}
