/*
 * Declares how overlay headers are built from three observable collections: column widths, header
 * texts and parent column groups.
 */
using ObteRo.Models.VoltageDropCalculation;
using System.Collections.ObjectModel;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    public interface IOverlayHeaderService
    {
        void BuildOverlayHeaders(
            ObservableCollection<double> columnWidths,
            ObservableCollection<string> headerTexts,
            ObservableCollection<ParentColumnGroup> groups);
    }
}
