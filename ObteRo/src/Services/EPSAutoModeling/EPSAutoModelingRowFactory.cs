/*
 * Builds grid row models, either a footer row that carries only a label or a detail row copied
 * from a floor spec. Both kinds then pass through the same step, which gives every column a fresh
 * cell and initial detail values.
 */
using System;
using System.Collections.Generic;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public sealed class EPSAutoModelingRowFactory
    {
        /// <summary>
        /// Footer rows put the label in Floor and use double.NaN for height, SL and slab thickness,
        /// so they carry no measurement; IsAtrium is fixed to false.
        /// </summary>
        public EPSAutoModelingRowModel CreateFooterRow(string label, IReadOnlyList<EPSAutoModelingColumnModel> columns)
        {
            ArgumentNullException.ThrowIfNull(label);
            ArgumentNullException.ThrowIfNull(columns);

            var row = new EPSAutoModelingRowModel
            {
                IsFooterRow = true,
                Floor = label,
                FloorHeightMm = double.NaN,
                SlMm = double.NaN,
                SlabThicknessMm = double.NaN,
                IsAtrium = false
            };

            InitializeRowDetails(row, columns);
            return row;
        }

        public EPSAutoModelingRowModel CreateDetailRow(EpsAutoModelingFloorRowSpec spec, IReadOnlyList<EPSAutoModelingColumnModel> columns)
        {
            ArgumentNullException.ThrowIfNull(spec);
            ArgumentNullException.ThrowIfNull(columns);

            var row = new EPSAutoModelingRowModel
            {
                IsFooterRow = false,
                Floor = spec.Floor,
                FloorHeightMm = spec.FloorHeightMm,
                SlMm = spec.SlMm,
                SlabThicknessMm = spec.SlabThicknessMm,
                IsAtrium = spec.IsAtrium
            };

            InitializeRowDetails(row, columns);
            return row;
        }

        /// <summary>
        /// Runs once per column in list order. With an empty list the row gets no cells, and a
        /// repeated KeyName replaces the earlier cell through the indexer.
        /// </summary>
        private void InitializeRowDetails(EPSAutoModelingRowModel row, IReadOnlyList<EPSAutoModelingColumnModel> columns)
        {
            foreach (var column in columns)
            {
                row.Cells[column.KeyName] = new EPSAutoModelingCellModel();
                // Feeder type starts as the literal "未設定", while the other four detail values
                // start as empty strings.
                row.SetInitialDetailFeederType(column.KeyName, "未設定");
                row.SetInitialDetailBranchCapacity(column.KeyName, "");
                row.SetInitialDetailDemandFactor(column.KeyName, "");
                row.SetInitialDetailPowerFactor(column.KeyName, "");
                row.SetInitialDetailCableFeedInWireSize(column.KeyName, "");
            }
        }
    }
}
