/*
 * A footer row has a title, a row name and cells keyed by string; each cell wraps one raw value,
 * which is null when omitted.
 */
namespace ObteRo.Models.VoltageDropCalculation
{
    public class FooterCellModel
    {
        public object RawValue { get; private set; }
        public FooterCellModel(object rawValue = null)
        {
            RawValue = rawValue;
        }
    }

    public class FooterModel
    {
        public string Title { get; set; } = string.Empty;

        public FooterRowName RowName { get; set; }

        public Dictionary<string, FooterCellModel> FooterCells { get; set; } = new Dictionary<string, FooterCellModel>();
    }
}
