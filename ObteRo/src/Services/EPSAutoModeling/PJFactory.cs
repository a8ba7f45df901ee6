/*
 * Places a PJ instance from a GenericModel family at a joint height above a column point. The
 * constructor rejects a null document or resolver. PlacePjAtJoint asks the resolver for a type
 * matching model type, wiring pattern and rated current, and activates that type if needed. It
 * then creates the instance and turns it with fixed quarter-turns about X and Y, followed by an
 * optional yaw about Z.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling
{
    /// <summary>
    /// PJ（プルボックス）配置をカプセル化するファクトリ。
    /// GenericModel ファミリの PJ_* を配置する。
    /// </summary>
    internal sealed class PJFactory
    {
        private readonly Document _doc;
        private readonly BusDuctRiserSymbolResolver _symbolResolver;

        public PJFactory(Document doc, BusDuctRiserSymbolResolver symbolResolver)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _symbolResolver = symbolResolver ?? throw new ArgumentNullException(nameof(symbolResolver));
        }

        /// <summary>
        /// PJ を jointZInternal 位置に配置する。
        /// </summary>
        public FamilyInstance PlacePjAtJoint(
            XYZ columnXY,
            double jointZInternal,
            string? modelType,
            string wiringPattern,
            string? ratedCurrent,
            double yawAngleRad,
            ICollection<string> warnings)
        {
            FamilySymbol? symbol;
            // When no type matches, a warning naming the resolved family name and the keys is
            // added and null is returned instead of throwing, so callers must check the result for
            // null.
            if (!_symbolResolver.TryResolvePjSymbol(modelType, wiringPattern, ratedCurrent, out symbol))
            {
                warnings.Add($"PJ タイプが見つかりません。Family: {_symbolResolver.ResolvePjFamilyName(modelType)} / {wiringPattern} / {ratedCurrent}");
                return null!;
            }

            // An inactive FamilySymbol cannot be placed, and Regenerate makes the activation take
            // effect before NewFamilyInstance uses the type.
            if (!symbol.IsActive)
            {
                symbol.Activate();
                _doc.Regenerate();
            }

            // Only X and Y are taken from columnXY; its Z is ignored in favour of jointZInternal.
            var origin = new XYZ(columnXY.X, columnXY.Y, jointZInternal);

            var instance = _doc.Create.NewFamilyInstance(
                origin,
                symbol,
                Autodesk.Revit.DB.Structure.StructuralType.NonStructural);

            // X 軸・Y 軸回りにそれぞれ 90° 回転して向きを補正し、
            // その後 yaw 回転（0=±X, π/2=±Y mod π）を加える。
            var xAxis = Line.CreateUnbound(origin, XYZ.BasisX);
            // Every axis passes through origin, so the insertion point stays fixed; rotations
            // about different axes do not commute, so the X-then-Y order matters.
            ElementTransformUtils.RotateElement(_doc, instance.Id, xAxis, Math.PI / 2);
            var yAxis = Line.CreateUnbound(origin, XYZ.BasisY);
            ElementTransformUtils.RotateElement(_doc, instance.Id, yAxis, Math.PI / 2);

            var zAxis = Line.CreateUnbound(origin, XYZ.BasisZ);
            // A yaw within 1e-9 of zero skips the Z rotation entirely; any other yaw turns the
            // element by yaw + π/2, e.g. yaw π/2 gives a turn of π.
            if (Math.Abs(yawAngleRad) > 1e-9)
            {
                ElementTransformUtils.RotateElement(_doc, instance.Id, zAxis, yawAngleRad + Math.PI / 2);
            }

            return instance;
        }
    }
}
