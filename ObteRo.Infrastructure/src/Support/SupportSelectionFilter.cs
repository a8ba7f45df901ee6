/*
 * Limits interactive picking in Revit to generic model family instances whose type-level shape
 * code text is one of a fixed set of codes. References are not filtered further, so the decision
 * rests entirely on the element test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace ObteRo.Infrastructure.Support
{
    internal sealed class SupportSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// Matched ignoring case but otherwise exactly; text returned by SupportParameterMapper is
        /// compared as is, without trimming.
        /// </summary>
        private static readonly HashSet<string> AllowedShapeCodes = new HashSet<string>(
            new[] { "SH01", "SS01", "SS02", "SS03", "SS04", "SS05", "SS06" },
            StringComparer.OrdinalIgnoreCase);

        public bool AllowElement(Element element)
        {
            if (element == null)
            {
                return false;
            }

            // The category check runs before the type test, so an element with a null category is
            // rejected here.
            if (element.Category?.Id.Value != (long)BuiltInCategory.OST_GenericModel)
            {
                return false;
            }

            if (element is not FamilyInstance instance)
            {
                return false;
            }

            string? shapeCode = SupportParameterMapper.GetShapeCodeTypeText(instance);
            return shapeCode != null && AllowedShapeCodes.Contains(shapeCode);
        }

        /// <summary>
        /// Accepts any non-null reference, leaving all filtering to AllowElement.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position)
        {
            return reference != null;
        }
    }
}
