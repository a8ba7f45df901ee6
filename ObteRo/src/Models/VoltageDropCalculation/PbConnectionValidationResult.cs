/*
 * Reports whether a PB connection check passed, carrying the usable plugin joiner on success or a
 * message on failure.
 */
namespace ObteRo.Models.VoltageDropCalculation
{
    public class PbConnectionValidationResult
    {
        public bool IsValid { get; }
        public string Message { get; }
        public PluginJoinerModel? AvailablePj { get; }

        /// <summary>
        /// Private, so results come only from Success (empty message, joiner set) or Failure
        /// (message set, joiner null).
        /// </summary>
        private PbConnectionValidationResult(bool isValid, string message, PluginJoinerModel? pj = null)
        {
            IsValid = isValid;
            Message = message;
            AvailablePj = pj;
        }

        public static PbConnectionValidationResult Success(PluginJoinerModel pj)
            => new(true, "", pj);

        public static PbConnectionValidationResult Failure(string message)
            => new(false, message, null);
    }
}
