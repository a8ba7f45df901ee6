/*
 * Chooses the editing template for a floor cell in a grid. A LoadModelWrapper row with IsNew true
 * gets the editable combo template, and any other LoadModelWrapper row gets the read-only text
 * template. Items of other types fall back to the base selector's choice.
 */
using System.Windows;
using System.Windows.Controls;
using ObteRo.ViewModel;

namespace ObteRo.Selectors
{
    public class FloorCellEditingTemplateSelector : DataTemplateSelector
    {
        public DataTemplate EditableFloorComboTemplate { get; set; }
        public DataTemplate ReadOnlyFloorTextTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is LoadModelWrapper row)
            {
                return row.IsNew ? EditableFloorComboTemplate : ReadOnlyFloorTextTemplate;
            }

            return base.SelectTemplate(item, container);
        }
    }
}
