/*
 * Declares how EPS parent column groups are derived from load models, and how an EPS model is made
 * from a room name.
 */
using ObteRo.Models.VoltageDropCalculation;
using System.Collections.Generic;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// <summary>
    /// EPS定義取得サービスのインターフェース
    /// </summary>
    public interface IEpsDefinitionProvider
    {
        List<ParentColumnGroup> GetEpsGroups(List<LoadModel> loadModels);
        EpsModel CreateEpsModel(string roomName);
    }
}
