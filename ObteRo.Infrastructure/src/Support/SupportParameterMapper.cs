/*
 * Reads and writes support length and shape-code parameters on Revit family instances. Reads
 * return Revit internal feet, while setters take millimetre LengthValueObject values and convert
 * them to feet before writing. A hanger support expresses its horizontal length in one of two
 * ways: a writable W2 parameter, or a bolt pitch in W1 that is 40 mm shorter.
 * GetHorizontalSteelLengthFt and SetHangerHorizontalSteelLengthAuto apply the same writability
 * test, so a value written by one reads back through the other. The millimetre setters throw on a
 * missing, non-Double, read-only or rejected parameter, while the vertical-length accessors return
 * null or false instead.
 */
using System;
using ObteRo.Domain.Instance;
using ObteRo.Domain.Support;
using ObteRo.Infrastructure.Converters;
using ObteRo.Infrastructure.Instance;

namespace ObteRo.Infrastructure.Support
{
    internal static class SupportParameterMapper
    {
        /// <summary>
        /// Parameter name for the shape code, read at type level by GetShapeCodeTypeText and on any
        /// element by FindShapeCodeParameter.
        /// </summary>
        private const string ShapeCode = "形状";
        private const string VerticalSteelLength = "Support_H1";
        private const string HangerHorizontalSteelLength = "Support_W2";
        /// <summary>
        /// HangerBoltPitch and SeismicCeilingHorizontalSteelLength name the same parameter; the
        /// support's operation type decides which meaning applies.
        /// </summary>
        private const string HangerBoltPitch = "Support_W1";
        private const string SeismicCeilingHorizontalSteelLength = "Support_W1";

        /// <summary>
        /// Reads the shape code as text from the instance's type parameter; SupportSelectionFilter
        /// compares this text against its allowed codes.
        /// </summary>
        public static string? GetShapeCodeTypeText(Autodesk.Revit.DB.FamilyInstance instance)
        {
            return RevitParameterReader.GetTypeParameterText(instance, ShapeCode);
        }

        /// <summary>
        /// Looks the parameter up directly on whatever element is passed (instance, type or family)
        /// and returns null if that element lacks it; SupportParentFamilyRepository uses it on both
        /// types and families.
        /// </summary>
        public static Autodesk.Revit.DB.Parameter? FindShapeCodeParameter(Autodesk.Revit.DB.Element element)
        {
            return element.LookupParameter(ShapeCode);
        }

        /// <summary>
        /// Returns the horizontal steel length in feet. For a hanger it returns W2 when W2 is a
        /// writable Double, otherwise W1 plus 40 mm. For a seismic ceiling support it returns W1 as
        /// stored. Any other operation type throws.
        /// </summary>
        public static double GetHorizontalSteelLengthFt(
            Autodesk.Revit.DB.FamilyInstance instance,
            SupportOperationTargetTypeEnum operationType)
        {
            if (operationType == SupportOperationTargetTypeEnum.HangerSupport)
            {
                Autodesk.Revit.DB.Parameter? w2 = instance.LookupParameter(HangerHorizontalSteelLength);
                if (w2 != null && !w2.IsReadOnly && w2.StorageType == Autodesk.Revit.DB.StorageType.Double)
                {
                    return w2.AsDouble();
                }

                // In this fallback the horizontal length is the bolt pitch plus the 40 mm offset
                // that SetHangerHorizontalSteelLengthAuto subtracts.
                Autodesk.Revit.DB.Parameter? w1 = instance.LookupParameter(HangerBoltPitch);
                if (w1 == null || w1.StorageType != Autodesk.Revit.DB.StorageType.Double)
                {
                    throw new InvalidOperationException(
                        "吊り支持材の横鋼材長さパラメータ「" + HangerBoltPitch + "」を取得できませんでした。");
                }

                // Example: a bolt pitch of 460 mm in W1 yields the internal-unit equivalent of 500
                // mm, which mirrors the subtraction in SetHangerHorizontalSteelLengthAuto.
                return w1.AsDouble() + Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(40.0, Autodesk.Revit.DB.UnitTypeId.Millimeters);
            }

            if (operationType == SupportOperationTargetTypeEnum.SeismicCeilingSupport)
            {
                Autodesk.Revit.DB.Parameter? w1 = instance.LookupParameter(SeismicCeilingHorizontalSteelLength);
                if (w1 == null || w1.StorageType != Autodesk.Revit.DB.StorageType.Double)
                {
                    throw new InvalidOperationException(
                        "天井取付耐震支持材の横鋼材長さパラメータ「" + SeismicCeilingHorizontalSteelLength + "」を取得できませんでした。");
                }

                return w1.AsDouble();
            }

            // Reached for every operation type other than the two handled above.
            throw new InvalidOperationException("横鋼材長さの取得に対応していない支持材操作種別です。OperationType=" + operationType);
        }

        /// <summary>
        /// Uses the same condition as the first branch of GetHorizontalSteelLengthFt, so choosing
        /// the write path here always matches the read path there.
        /// </summary>
        public static bool IsHangerW2Writable(Autodesk.Revit.DB.FamilyInstance instance)
        {
            Autodesk.Revit.DB.Parameter? w2 = instance.LookupParameter(HangerHorizontalSteelLength);
            return w2 != null && !w2.IsReadOnly && w2.StorageType == Autodesk.Revit.DB.StorageType.Double;
        }

        /// <summary>
        /// Unlike GetHorizontalSteelLengthFt, this does not require W2 to be writable and does not
        /// fall back to W1; it throws if W2 is missing or not Double.
        /// </summary>
        public static double GetHangerW2Ft(Autodesk.Revit.DB.FamilyInstance instance)
        {
            Autodesk.Revit.DB.Parameter? w2 = instance.LookupParameter(HangerHorizontalSteelLength);
            if (w2 == null || w2.StorageType != Autodesk.Revit.DB.StorageType.Double)
            {
                throw new InvalidOperationException(
                    "吊り支持材の横鋼材長さパラメータ「" + HangerHorizontalSteelLength + "」を取得できませんでした。");
            }

            return w2.AsDouble();
        }

        /// <summary>
        /// Takes a length in millimetres. Example: 500 mm is written to W2 when W2 is writable;
        /// otherwise a bolt pitch of 460 mm is written to W1.
        /// </summary>
        public static void SetHangerHorizontalSteelLengthAuto(
            Autodesk.Revit.DB.FamilyInstance instance,
            LengthValueObject length)
        {
            if (IsHangerW2Writable(instance))
            {
                SetHangerHorizontalSteelLength(instance, length);
            }
            else
            {
                SetHangerBoltPitch(instance, new LengthValueObject(length.Value - 40.0));
            }
        }

        public static void SetHangerHorizontalSteelLength(
            Autodesk.Revit.DB.FamilyInstance instance,
            LengthValueObject length)
        {
            SetLengthParameterMillimeters(instance, HangerHorizontalSteelLength, length);
        }

        public static void SetHangerBoltPitch(
            Autodesk.Revit.DB.FamilyInstance instance,
            LengthValueObject pitch)
        {
            SetLengthParameterMillimeters(instance, HangerBoltPitch, pitch);
        }

        public static void SetSeismicCeilingHorizontalSteelLength(
            Autodesk.Revit.DB.FamilyInstance instance,
            LengthValueObject length)
        {
            SetLengthParameterMillimeters(instance, SeismicCeilingHorizontalSteelLength, length);
        }

        /// <summary>
        /// Returns null rather than throwing when the parameter is absent, is not Double, or is
        /// read-only, so a read-only vertical length counts as unavailable even for reading.
        /// </summary>
        public static double? GetVerticalSteelLengthFt(Autodesk.Revit.DB.FamilyInstance instance)
        {
            Autodesk.Revit.DB.Parameter? parameter =
                instance.LookupParameter(VerticalSteelLength);

            if (parameter == null || parameter.StorageType != Autodesk.Revit.DB.StorageType.Double || parameter.IsReadOnly)
            {
                return null;
            }

            return parameter.AsDouble();
        }

        /// <summary>
        /// Takes feet directly with no unit conversion and returns false instead of throwing; when
        /// the checks pass, the result of Parameter.Set is returned.
        /// </summary>
        public static bool SetVerticalSteelLengthFt(
            Autodesk.Revit.DB.FamilyInstance instance,
            double lengthFt)
        {
            Autodesk.Revit.DB.Parameter? parameter =
                instance.LookupParameter(VerticalSteelLength);

            if (parameter == null || parameter.StorageType != Autodesk.Revit.DB.StorageType.Double || parameter.IsReadOnly)
            {
                return false;
            }

            return parameter.Set(lengthFt);
        }

        /// <summary>
        /// Converts millimetres to feet first, for example 500 mm to about 1.6404 ft. It then
        /// checks in order that the parameter exists, stores a Double, is writable and accepts the
        /// value, throwing with the parameter name at the first failure.
        /// </summary>
        private static void SetLengthParameterMillimeters(
            Autodesk.Revit.DB.FamilyInstance instance,
            string parameterName,
            LengthValueObject length)
        {
            double lengthFt = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(length.Value, Autodesk.Revit.DB.UnitTypeId.Millimeters);
            Autodesk.Revit.DB.Parameter? parameter = instance.LookupParameter(parameterName);

            if (parameter == null)
            {
                throw new InvalidOperationException("支持材インスタンスの長さパラメータ「" + parameterName + "」が見つかりませんでした。");
            }

            if (parameter.StorageType != Autodesk.Revit.DB.StorageType.Double)
            {
                throw new InvalidOperationException("支持材インスタンスの長さパラメータ「" + parameterName + "」の型が長さ（Double）ではありません。");
            }

            if (parameter.IsReadOnly)
            {
                throw new InvalidOperationException("支持材インスタンスの長さパラメータ「" + parameterName + "」は読取専用のため設定できませんでした。");
            }

            if (!parameter.Set(lengthFt))
            {
                throw new InvalidOperationException("支持材インスタンスの長さパラメータ「" + parameterName + "」を設定できませんでした。");
            }
        }
    }
}
