/*
 * Resolves the upstream connector for the start case from a conversion context and bus duct
 * components.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;

namespace ObteRo.Models.StructuralComponent.Interfaces;

/// <summary>
/// BP12-52用の上流コネクタ解決インターフェース
/// </summary>
internal interface IUpstreamConnectorResolver
{
    Connector ResolveForStart(UnitConversionContext context, List<IBusductComponent> busducts);
}
