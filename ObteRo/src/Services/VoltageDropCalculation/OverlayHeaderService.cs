/*
 * Fills the overlay header rows with four blank columns of width 80, then one column per parent
 * group, 120 wide per child and labelled with the group header.
 */
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using System.Collections.ObjectModel;

namespace ObteRo.Services.VoltageDropCalculation
{
    public class OverlayHeaderService : IOverlayHeaderService
    {
        public void BuildOverlayHeaders(
            ObservableCollection<double> columnWidths,
            ObservableCollection<string> headerTexts,
            ObservableCollection<ParentColumnGroup> groups)
        {
            // Both outputs are cleared first, so repeated calls rebuild instead of appending;
            // groups is only read.
            columnWidths.Clear();
            headerTexts.Clear();

            // [0]〜[3] 空白ヘッダー
            for (int i = 0; i < 4; i++)
            {
                columnWidths.Add(80);
                headerTexts.Add("");
            }

            // 動的生成部分
            foreach (var g in groups)
            {
                // A group with 3 children spans 360.
                var width = g.Children.Count * 120;
                columnWidths.Add(width);
                headerTexts.Add(g.GroupHeader);
            }
        }
    }
}
