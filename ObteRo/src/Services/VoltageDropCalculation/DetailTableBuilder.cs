/*
 * Creates rows for the voltage drop detail table, either blank or filled from a main diagram row.
 * In a filled row the load supplies the name and load. The bus duct spec, size, resistance,
 * reactance and cable data come from the terminal part given to the constructor, together with its
 * transformer definition.
 */
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class DetailTableBuilder : IDetailTableBuilder
    {
        private readonly TrDefinition _trDefinition;
        private readonly TerminalPartModel _terminalPart;
        public DetailTableBuilder(TrDefinition trDefinition, TerminalPartModel terminalPart)
        {
            _trDefinition = trDefinition;
            _terminalPart = terminalPart;
        }

        public VoltageDropRowModel BuildEmptyRow()
        {
            return new VoltageDropRowModel();
        }

        public ObservableCollection<VoltageDropRowModel> BuildEmptyRows(int count)
        {
            var collection = new ObservableCollection<VoltageDropRowModel>();
            // A count of 0 gives an empty collection; a negative count makes Enumerable.Range
            // throw ArgumentOutOfRangeException.
            foreach (var _ in Enumerable.Range(0, count))
                collection.Add(new VoltageDropRowModel());
            return collection;
        }

        public VoltageDropRowModel BuildRowFromMain(SystemDiagramRowModel mainRow)
        {
            var load = mainRow.Load;
            // A main row without a load gets an empty LoadName and a null Load.
            return new VoltageDropRowModel
            {
                LoadName = load?.LoadName ?? "",
                BusductSpec = _terminalPart.BusSpec,
                BusductSize = _terminalPart.BusSize,
                ResistanceValue = _terminalPart.R,
                ReactanceValue = _terminalPart.X,
                Load = load,
                Tr = _trDefinition,
                TerminalPart = _terminalPart,
                CableSize = _terminalPart.CableSize,
                CableCount = _terminalPart.CableCount,
                CableX = _terminalPart.CableX,
                CableR = _terminalPart.CableR
            };
        }
    }
}
