/*
 * Joiner kinds. Elbow, FHJ and HorizontalBend equal HLJ (0), and Return, ReverseElbow, FVJ and
 * VerticalBend equal VLJ (1), so these names cannot be told apart at run time and ToString may
 * print either name.
 */
namespace ObteRo.Domain.Joiner;

public enum JoinerTypeEnum
{
    HLJ,
    VLJ,
    PJ,
    Joint,
    TF,
    二重継ぎ,
    三重継ぎ,
    JM,
    BuiltInElbowPlace,
    Branch,
    ElbowJoiner,
    VerticalElbow,
    Tee,
    EbdToSstRoutingJoiner,
    SstToEbdRoutingJoiner,
    SstToSstRoutingJoiner,
    ShvToShvRoutingJoiner,
    // Same values under the names other parts use.
    Elbow = HLJ,
    Return = VLJ,
    ReverseElbow = VLJ,
    FHJ = HLJ,
    FVJ = VLJ,
    HorizontalBend = HLJ,
    VerticalBend = VLJ,
}
