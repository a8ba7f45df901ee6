/*
 * Converts Revit element ids and points to and from the domain's id and position value objects by
 * copying the raw id value or the X, Y and Z coordinates unchanged. Every method throws on a null
 * argument.
 */
using System;
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;

namespace ObteRo.Infrastructure.Converters;

/// <summary>
/// Revit APIの型とドメイン値オブジェクトの変換を行う。
/// </summary>
public static class RevitTypeConverter
{
    public static ElementIdValueObject ToElementIdValueObject(this ElementId elementId)
    {
        ArgumentNullException.ThrowIfNull(elementId);
        return new ElementIdValueObject(elementId.Value);
    }

    public static ElementId ToElementId(this ElementIdValueObject elementIdValueObject)
    {
        ArgumentNullException.ThrowIfNull(elementIdValueObject);
        return new ElementId(elementIdValueObject.Value);
    }

    /// <summary>
    /// Unlike the two id conversions, the position conversions are not extension methods, so they
    /// must be called through the class name.
    /// </summary>
    public static PositionValueObject ToPositionValueObject(XYZ xyz)
    {
        ArgumentNullException.ThrowIfNull(xyz);
        return new PositionValueObject(xyz.X, xyz.Y, xyz.Z);
    }

    public static XYZ ToXYZ(PositionValueObject position)
    {
        ArgumentNullException.ThrowIfNull(position);
        return new XYZ(position.X, position.Y, position.Z);
    }
}
