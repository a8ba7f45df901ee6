namespace ObteRo.Domain.Support;

/// <summary>
/// Which way the horizontal steel runs in plan: Type A runs from right to left (toward
/// decreasing X, or decreasing Y when it runs along Y); Type C is the normal direction.
/// </summary>
public enum SupportHorizontalDirectionEnum
{
    Type_A_右方向から左方向,
    Type_C_通常方向,
}
