/*
 * Three material choices, numbered 0 to 2 in declaration order.
 */
namespace ObteRo.Domain.StructuralComponent;

public enum MaterialEnum
{
    AluminumFe,
    AluminumAl,
    CopperFe
}
