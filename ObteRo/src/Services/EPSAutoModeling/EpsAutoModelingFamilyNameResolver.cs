/*
 * Builds a family name by joining the trimmed model type, or the default prefix when blank, to the
 * suffix with an underscore; for example, null and "A" give "SS-T_A".
 */
using System;

namespace ObteRo.Services.EPSAutoModeling
{
    internal sealed class EpsAutoModelingFamilyNameResolver
    {
        private const string DefaultModelType = "SS-T";

        public string Resolve(string? modelType, string suffix)
        {
            string prefix = string.IsNullOrWhiteSpace(modelType)
                ? DefaultModelType
                : modelType!.Trim();

            return prefix + "_" + suffix;
        }
    }
}
