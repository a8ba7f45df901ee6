/*
 * Declares placing a PB family instance in a document for a load, using a given PJ instance.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// PB配置の実行サービス。
    /// </summary>
    public interface IPbCreationService
    {
        FamilyInstance CreatePbInstance(Document doc, LoadModel load, FamilyInstance pjInstance);
    }
}
