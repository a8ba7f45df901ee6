/*
 * Computes one footer cell per system, where a system is identified by the element id of its start
 * terminal part. Spec, size and material fetch the start terminal parts from the TR definitions
 * again on every call and match on that id. The maximum drop rate and its length read the cached
 * detail-table rows stored under the system id. Load capacity sums the loads marked for the system
 * in the system diagram rows. Whenever data is missing or unusable, the cell's value is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.Services.VoltageDropCalculation;

public class FooterValueBuilder : IFooterValueBuilder
{
    private readonly IDetailTableCacheProvider _cacheProvider;

    private readonly ITerminalPartProvider _terminalPartProvider;

    private readonly ITrDefinitionProvider _trDefinitionProvider;

    public FooterValueBuilder(ITrDefinitionProvider trProvider, ITerminalPartProvider terminalPartProvider, IDetailTableCacheProvider cacheProvider)
    {
        _trDefinitionProvider = trProvider;
        _terminalPartProvider = terminalPartProvider;
        _cacheProvider = cacheProvider;
    }

    public FooterCellModel GetBusductSpec(ElementId system)
    {
        object? current = _terminalPartProvider.GetStartTerminalPartsOnly(_trDefinitionProvider.GetTrDefinitions()).FirstOrDefault((TerminalPartModel t) => t.ElementId == system)?.BusSpec;
        return new FooterCellModel(current);
    }

    public FooterCellModel GetBusductSize(ElementId system)
    {
        TerminalPartModel terminalPartModel = _terminalPartProvider.GetStartTerminalPartsOnly(_trDefinitionProvider.GetTrDefinitions()).FirstOrDefault((TerminalPartModel t) => t.ElementId == system);
        if (terminalPartModel == null)
        {
            return new FooterCellModel(null);
        }
        double result;
        // BusSize is parsed with the current culture. Text that does not parse, or a blank size,
        // gives an empty cell.
        double? num = (double.TryParse(terminalPartModel.BusSize, out result) ? new double?(result) : ((double?)null));
        if (!num.HasValue)
        {
            return new FooterCellModel(null);
        }
        string obj;
        // Single phase maps to "1" and three phase to "3". Any other phase value gives an empty
        // string.
        switch (terminalPartModel.Phase)
        {
            case TerminalPartModel.PhaseType.Single:
                obj = "1";
                break;
            case TerminalPartModel.PhaseType.Three:
                obj = "3";
                break;
            default:
                obj = "";
                break;
        }
        return new FooterCellModel(new BusductSizeInfo(num.Value, obj));
    }

    public FooterCellModel GetMaterial(ElementId system)
    {
        return new FooterCellModel(_terminalPartProvider.GetStartTerminalPartsOnly(_trDefinitionProvider.GetTrDefinitions()).FirstOrDefault((TerminalPartModel t) => t.ElementId == system)?.Material);
    }

    public FooterCellModel GetMaxVoltageDropRate(ElementId system)
    {
        if (!_cacheProvider.DetailTableCache.TryGetValue(system, out var value))
        {
            return new FooterCellModel(null);
        }
        // Rows are limited to this system and to rates that are not NaN. DefaultIfEmpty(NaN) stops
        // Max from throwing on an empty sequence, and the NaN result is then turned into a null
        // cell.
        double num = value.Where((VoltageDropRowModel r) => r.TerminalPart?.ElementId == system && !double.IsNaN(r.VoltageDropRate)).Select((VoltageDropRowModel r) => r.VoltageDropRate).DefaultIfEmpty(double.NaN)
            .Max();
        return new FooterCellModel(double.IsNaN(num) ? null : ((object?)num));
    }

    public FooterCellModel GetMaxVoltageDropLength(ElementId system)
    {
        if (!_cacheProvider.DetailTableCache.TryGetValue(system, out var value))
        {
            return new FooterCellModel(null);
        }
        // Takes the row with the highest drop rate, so the length reported matches the rate from
        // the maximum-rate cell. OrderByDescending is stable, so on a tie the first row in cache
        // order wins.
        VoltageDropRowModel voltageDropRowModel = value.Where((VoltageDropRowModel r) => r.TerminalPart?.ElementId == system && !double.IsNaN(r.VoltageDropRate)).OrderByDescending((VoltageDropRowModel r) => r.VoltageDropRate).FirstOrDefault();
        double? num;
        if (voltageDropRowModel == null || double.IsNaN(voltageDropRowModel.LengthTotal))
        {
            num = null;
        }
        else
        {
            num = voltageDropRowModel.LengthTotal;
        }
        return new FooterCellModel(num);
    }

    public FooterCellModel GetSystemLoadCapacity(ElementId system, List<LoadModel> loads, List<SystemDiagramRowModel> mainRows)
    {
        return new FooterCellModel(CalcTotalLoadCapacity(system, loads, mainRows));
    }

    private double CalcTotalLoadCapacity(ElementId system, List<LoadModel> loads, List<SystemDiagramRowModel> mainRows)
    {
        List<LoadModel> markedLoads = new List<LoadModel>();
        // A row counts when its cell keyed by the system id string shows a visible mark and the
        // row has a load. Each load is taken once.
        markedLoads.AddRange(mainRows
            .Where((SystemDiagramRowModel row) => row.Cells.TryGetValue(system.ToString(), out SystemDiagramCellModel value) && value.IsMarkVisible && row.Load != null)
            .Select((SystemDiagramRowModel row) => row.Load)
            .Distinct());
        if (markedLoads.Count == 0)
        {
            return 0.0;
        }
        // Only marked loads that also appear in the given loads list are summed. Each contributes
        // capacity × demand factor ÷ 100, so a capacity of 10 at 80% adds 8.
        return markedLoads.Where((LoadModel load) => loads.Contains(load)).Sum(delegate (LoadModel load)
        {
            // A missing capacity counts as 0, and NaN capacities or demand factors are also
            // treated as 0.
            double num = load.Capacity.GetValueOrDefault();
            double num2 = load.DemandFactor;
            if (double.IsNaN(num))
            {
                num = 0.0;
            }
            if (double.IsNaN(num2))
            {
                num2 = 0.0;
            }
            // Watt capacities are divided by the terminal part's power factor, so 9 W at 0.9
            // becomes 10. A missing or invalid power factor makes the load count as 0.
            if (load.PowerCapacity == LoadModel.PowerCapacityType.Watt)
            {
                double powerFactor = load.TerminalPart?.PowerFactor ?? 0.0;
                num = (TerminalPartModel.IsValidPowerFactor(powerFactor) ? (num / powerFactor) : 0.0);
            }
            return num * num2 / 100.0;
        });
    }
}
