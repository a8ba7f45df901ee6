/*
 * Declares how a modeling context is assembled from an EPS name, a pitch in millimetres, and
 * read-only lists of row and column models.
 */
using System.Collections.Generic;
using ObteRo.Models.EPSAutoModeling;

namespace ObteRo.Services.EPSAutoModeling
{
    public interface IEpsAutoModelingModelingContextBuilder
    {
        EpsAutoModelingModelingContext BuildModelingContext(
            string epsName,
            double pitchMm,
            IReadOnlyList<EPSAutoModelingRowModel> rows,
            IReadOnlyList<EPSAutoModelingColumnModel> columns);
    }
}
