/*
 * Deletes a Revit element by its domain id and silently skips ids that no longer resolve to a
 * valid element. Like any Revit model change, the deletion must run inside an open transaction.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Instance;
using ObteRo.Infrastructure.Converters;

namespace ObteRo.Infrastructure.Instance;

public class ElementRepository : IElementRepository
{
    private readonly Document _document;

    public ElementRepository(Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    public void Delete(ElementIdValueObject elementId)
    {
        ArgumentNullException.ThrowIfNull(elementId);

        var elementIdRevit = RevitTypeConverter.ToElementId(elementId);
        var element = _document.GetElement(elementIdRevit);

        // A missing or invalidated element is ignored, so deleting the same id twice does nothing
        // the second time.
        if (element is not null && element.IsValidObject)
        {
            _document.Delete(elementIdRevit);
        }
    }
}
