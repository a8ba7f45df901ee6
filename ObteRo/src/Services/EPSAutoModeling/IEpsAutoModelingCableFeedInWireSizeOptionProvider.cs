/*
 * Supplies a read-only list of string options through one parameterless call.
 */
using System.Collections.Generic;

namespace ObteRo.Services.EPSAutoModeling
{
    public interface IEpsAutoModelingCableFeedInWireSizeOptionProvider
    {
        IReadOnlyList<string> GetOptions();
    }
}
