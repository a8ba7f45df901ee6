/*
 * Four wiring systems by phase and wire count, numbered 0 to 3.
 */
namespace ObteRo.Domain.StructuralComponent;

public enum WiringSystemEnum
{
    SinglePhaseTwoWire,
    SinglePhaseThreeWire,
    ThreePhaseThreeWire,
    ThreePhaseFourWire
}
