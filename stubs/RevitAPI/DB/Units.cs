// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): units.
// Internal units: feet for length, radians for angles, feet-based SI for electrical values.
namespace Autodesk.Revit.DB
{
    /// <summary>Identifier of a unit or a spec, compared by its TypeId.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("unit:feet");
        public static ForgeTypeId Meters { get; } = new("unit:meters");
        public static ForgeTypeId Millimeters { get; } = new("unit:millimeters");
        public static ForgeTypeId Degrees { get; } = new("unit:degrees");
        public static ForgeTypeId Radians { get; } = new("unit:radians");
        public static ForgeTypeId Volts { get; } = new("unit:volts");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("spec:length");
        public static ForgeTypeId Number { get; } = new("spec:number");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new("spec:text");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new("spec:integer");
        }
    }

    public static class UnitUtils
    {
        /// <summary>How many of the unit make one internal unit.</summary>
        private static double PerInternalUnit(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Feet) return 1;
            if (unit == UnitTypeId.Meters) return 0.3048;
            if (unit == UnitTypeId.Millimeters) return 304.8;
            if (unit == UnitTypeId.Radians) return 1;
            if (unit == UnitTypeId.Degrees) return 180 / Math.PI;
            // Volts are kg·m²/(s³·A); internally the metre squared is a foot squared.
            if (unit == UnitTypeId.Volts) return 0.3048 * 0.3048;
            throw new ArgumentException($"Unit {unit} is not known to the stand-in.", nameof(unit));
        }

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PerInternalUnit(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PerInternalUnit(unitTypeId);
        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);
    }
}
