/*
 * Bundles the inputs for busduct size optimisation into one init-only object: the selected column
 * id, the detail and main row tables, the terminal part, an FT and F3T value pair for each key,
 * and the candidate lists for three-phase and single-phase.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;

namespace ObteRo.Models.VoltageDropCalculation
{
    /// <summary>
    /// All collections default to empty, so only SelectedColumn and TerminalPart can be null when
    /// left unset.
    /// </summary>
    public class BusSizeOptimizationData
    {
        public ElementId SelectedColumn { get; init; }

        public ObservableCollection<VoltageDropRowModel> DetailTable { get; init; }
            = new ObservableCollection<VoltageDropRowModel>();

        public IList<SystemDiagramRowModel> MainRows { get; init; }
            = new List<SystemDiagramRowModel>();

        public TerminalPartModel TerminalPart { get; init; }

        public Dictionary<string, (double FT, double F3T)> BusDuctDict { get; init; }
            = new Dictionary<string, (double FT, double F3T)>();

        public ObservableCollection<string> OptimizeThreePhaseList { get; init; }
            = new ObservableCollection<string>();

        public ObservableCollection<string> OptimizeSinglePhaseList { get; init; }
            = new ObservableCollection<string>();
    }
}
