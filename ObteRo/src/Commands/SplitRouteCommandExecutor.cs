using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Logging;
using ObteRo.Application.Routing;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Routing;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Logging;
using ObteRo.Infrastructure.Routing;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.UncategorizedComponent;
using ObteRo.Infrastructure.Unit;
using ObteRo.Models.Routing;
using ObteRo.Utils;

namespace ObteRo.Commands;

/// <summary>
/// Runs the route split for the split pane. V2 splits one picked busduct per pass, each pass in its
/// own transaction group, until Escape ends the session.
/// </summary>
internal static class SplitRouteCommandExecutor
{
    private const string CommandName = "ルート割付";

    /// <summary>
    /// Both getters are called once per pick, so every pass uses the pane values current at that
    /// moment. The picked point is the reference for single split mode.
    /// </summary>
    public static Result ExecuteV2(Func<string> getSplitLengthText, Func<bool> getIsSplitOnce, ref string message)
    {
        Document doc = RevitApi.Doc;
        var service = CreateService(doc, RevitApi.Uidoc);

        var context = CommonLogContextFactory.Create(RevitApi.Uiapp.Application.VersionNumber, RevitApi.Uiapp.Application.Username);
        var sessionLogService = new SessionLogApplicationService(
            new InMemorySessionLogRepository(),
            new UsageLogApplicationService(new UsageLogGateway()));
        var sessionID = sessionLogService.BeginCommand(CommandName, context);
        var splitComponents = new List<(string familyName, string typeName)>();

        while (true)
        {
            // An empty pick (Escape) is the normal way to finish.
            var (busduct, selectedPosition) = service.SelectBusduct();
            if (busduct == null)
            {
                CommandSessionLogHelper.EndCommandWithComponents(sessionLogService, sessionID, CommandName, context, splitComponents);
                return Result.Succeeded;
            }

            SplitLengthsValueObject splitLengths;
            try
            {
                splitLengths = new SplitLengthsValueObject(getSplitLengthText());
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
                TaskDialog.Show("エラー",
                    "割付寸法が設定されていないか、形式が不正です。\nDockablePane の割付寸法欄に値を入力してください。\n例: 1000,1200");
                continue;
            }

            bool splitOnce = getIsSplitOnce();
            // Read before the split, which deletes the picked busduct.
            RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, busduct.Id, out var familyName, out var typeName);

            using (var transactionGroup = new TransactionGroup(doc, CommandName))
            {
                transactionGroup.Start();
                try
                {
                    var (startConnector, endConnector) = service.GetTerminalConnectors(busduct);
                    var (startPosition, endPosition) = service.GetEffectiveSplitEndPoints(busduct, startConnector, endConnector);

                    List<RoutingBusductEntity> busducts;
                    List<RoutingJoinerEntity> joiners;
                    using (var transaction = new Transaction(doc, "SplitRoute"))
                    {
                        transaction.Start();
                        (busducts, joiners) = service.ExecuteSplit(busduct, startPosition, endPosition, splitLengths, splitOnce, selectedPosition);
                        transaction.Commit();
                    }

                    // The pieces are connected only after the split has been committed.
                    using (var transaction = new Transaction(doc, "ConnectComponents"))
                    {
                        transaction.Start();
                        service.ConnectComponents(busducts, joiners, startConnector, endConnector);
                        transaction.Commit();
                    }

                    // One undo entry per split busduct.
                    transactionGroup.Assimilate();
                    splitComponents.Add((familyName, typeName));
                }
                catch (Exception ex)
                {
                    message = ex.Message;
                    transactionGroup.RollBack();
                    sessionLogService.RecordPendingBeginOnError(sessionID, context);
                    CommandSessionLogHelper.EndCommandWithComponents(sessionLogService, sessionID, CommandName, context, splitComponents);
                    CommandSessionLogHelper.SendErrorLog(sessionLogService, context, sessionID, "ルート割付V2実行中", ex, $"選択部材={familyName}/{typeName}(ElementId:{busduct.Id.Value})");
                    return Result.Failed;
                }
            }
        }
    }

    public static Result ExecuteLegacy(Func<string> getSplitLengthText)
    {
        return new SplitRoute().Execute(getSplitLengthText);
    }

    /// <summary>
    /// Wires one ConnectorRepository and one ComponentShapeReader into every repository, as
    /// FillRouteV2Command does.
    /// </summary>
    private static SplitRouteApplicationService CreateService(Document document, UIDocument uiDocument)
    {
        var componentShapeReader = new ComponentShapeReader(document);
        var connectorRepository = new ConnectorRepository(document);
        var joinerRepository = new JoinerRepository(document, componentShapeReader, connectorRepository);
        var ductRepository = new DuctRepository(document, componentShapeReader, connectorRepository);
        var routingComponentRepository = new RoutingComponentRepository(
            uiDocument,
            connectorRepository,
            new ComponentModelReader(document),
            new ComponentTypeReader(document),
            componentShapeReader,
            ductRepository,
            joinerRepository,
            new UnitRepository(document, componentShapeReader, connectorRepository),
            new UncategorizedComponentRepository(document));

        return new SplitRouteApplicationService(routingComponentRepository, connectorRepository, ductRepository, joinerRepository);
    }
}
