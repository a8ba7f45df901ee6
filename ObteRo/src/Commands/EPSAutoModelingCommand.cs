/*
 * Opens the EPS auto-modeling dialog for transformer bodies and feeder units inside one Revit
 * transaction group. The command builds every service the view model needs. It wires the floor
 * selector into the floor service and shares the column layout, cell visual, configuration and
 * option-provider instances among the services that take them. Building the option resolver and
 * the normalization service reads configuration, and a failure there rolls the group back before
 * any window appears. Otherwise the modal dialog runs, and the group is committed once it closes,
 * whatever the user did in it.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.ExternalEvents;
using ObteRo.Selectors;
using ObteRo.Services.EPSAutoModeling;
using ObteRo.Utils;
using ObteRo.View.EPSAutoModeling;
using ObteRo.ViewModel;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands
{
    /// <summary>
    /// 変圧器本体とフィーダーユニットの自動配置コマンド。
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [CommandAuthorization(UserRank.PremiumUser | UserRank.Leader)]
    public class EPSAutoModelingCommand : AuthorizedExternalCommandBase
    {
        protected override Autodesk.Revit.UI.Result ExecuteAuthorized(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            var uiapp = commandData.Application;
            // Without an open model view there is nothing to work in, so the command ends as
            // cancelled before any transaction group is started.
            if (uiapp.ActiveUIDocument == null) return Autodesk.Revit.UI.Result.Cancelled;

            var doc = RevitApi.Doc;

            using (var transGroup = new TransactionGroup(doc, nameof(EPSAutoModelingCommand)))
            {
                // The group is started before the services exist, so every return path below
                // either rolls it back or commits it, and it spans the whole time the dialog is
                // open.
                transGroup.Start();

                IEpsAutoModelingAmbiguousFloorSelector selector = new EPSAutoModelingAmbiguousFloorSelector(RevitApi.Doc, uiapp.ActiveUIDocument);
                IEpsAutoModelingFloorService floorService = new EpsAutoModelingFloorService(RevitApi.Doc, selector);
                IEpsAutoModelingModelingService modelingService = new EpsAutoModelingModelingService(new RevitExternalEventDispatcher(), uiapp);
                IEpsAutoModelingModelingContextBuilder contextBuilder = new EpsAutoModelingModelingContextBuilder();
                EPSAutoModelingCellVisualService cellVisualService = new EPSAutoModelingCellVisualService();
                EPSAutoModelingColumnLayoutService columnLayoutService = new EPSAutoModelingColumnLayoutService();
                EpsAutoModelingClipboardService clipboardService = new EpsAutoModelingClipboardService();
                EPSAutoModelingRowFactory rowFactory = new EPSAutoModelingRowFactory();
                IEpsAutoModelingCableFeedInWireSizeOptionProvider optionProvider = new EpsAutoModelingCableFeedInWireSizeOptionProvider();
                EpsAutoModelingConfigurationProvider configurationProvider = new EpsAutoModelingConfigurationProvider();
                EPSAutoModelingViewModel viewModel;
                try
                {
                    // The resolver and the normalization service read from the same configuration
                    // and option providers. The resolver also supplies the spring-support
                    // threshold in millimetres that is handed to the support layout service, so it
                    // has to be built first.
                    EpsAutoModelingOptionResolver optionResolver = new EpsAutoModelingOptionResolver(configurationProvider, optionProvider);
                    EpsAutoModelingDetailNormalizationService detailNormalizationService = new EpsAutoModelingDetailNormalizationService(configurationProvider, optionProvider);
                    viewModel = new EPSAutoModelingViewModel(
                        floorService,
                        modelingService,
                        contextBuilder,
                        cellVisualService,
                        new EPSAutoModelingSupportLayoutService(optionResolver.AdditionalSpringSupportThresholdMm),
                        columnLayoutService,
                        new EPSAutoModelingTableOperationService(
                            columnLayoutService,
                            rowFactory,
                            clipboardService),
                        new EPSAutoModelingSelectionService(),
                        new EPSAutoModelingRowUpdateService(cellVisualService, detailNormalizationService),
                        optionResolver);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // A cancellation during setup is treated as a user abort rather than an error,
                    // so no message is set.
                    transGroup.RollBack();
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
                catch (Exception ex)
                {
                    transGroup.RollBack();
                    // The message returned to Revit starts with a fixed load-failure text and then
                    // carries the exception message on a new line.
                    message = "EPSオートモデリング設定の読込に失敗しました。" + Environment.NewLine + ex.Message;
                    return Autodesk.Revit.UI.Result.Failed;
                }
                var window = new EPSAutoModelingView(viewModel);
                window.ShowDialog();

                // Commit keeps whatever transactions were made while the dialog was open. It runs
                // whether the user applied changes or simply closed the window.
                transGroup.Commit();
                return Autodesk.Revit.UI.Result.Succeeded;
            }
        }
    }
}
