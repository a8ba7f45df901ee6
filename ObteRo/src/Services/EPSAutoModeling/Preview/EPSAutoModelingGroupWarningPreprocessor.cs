/*
 * Removes one host-face placement warning, matched in Japanese or English, from a transaction's
 * failures and lets the transaction continue. Errors and all other warnings are left unchanged.
 */
#nullable disable
using Autodesk.Revit.DB;

namespace ObteRo.Services.EPSAutoModeling.Preview
{
    internal sealed class EPSAutoModelingGroupWarningPreprocessor : IFailuresPreprocessor
    {
        private const string HostFaceWarningJa = "インスタンス基準点はホスト面上に配置できません。インスタンスはホストに関係付けません。";
        private const string HostFaceWarningEn = "Instance origin does not lie on host face.";

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            ArgumentNullException.ThrowIfNull(failuresAccessor);

            // Failures that are not warnings are skipped here and left for Revit's normal
            // handling.
            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                if (failure.GetSeverity() != FailureSeverity.Warning)
                {
                    continue;
                }

                // A null description becomes empty, so it never matches and is never deleted.
                string description = failure.GetDescriptionText() ?? string.Empty;
                if (!IsTargetWarning(description))
                {
                    continue;
                }

                failuresAccessor.DeleteWarning(failure);
            }

            return FailureProcessingResult.Continue;
        }

        private static bool IsTargetWarning(string description)
        {
            // These are substring tests, so the texts also match inside a longer description; the
            // Japanese text must match exactly, the English ignores case.
            return description.Contains(HostFaceWarningJa, StringComparison.Ordinal) ||
                   description.Contains(HostFaceWarningEn, StringComparison.OrdinalIgnoreCase);
        }
    }
}
