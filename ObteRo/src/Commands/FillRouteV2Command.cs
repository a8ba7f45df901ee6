/*
 * Fills the route between two picked routing components while a dockable pane shows the
 * route-allocation option. The command picks a start and an end component, checks that they match,
 * determines the fill type, runs the fill and connects the end component. Each step has its own
 * transaction under one transaction group, which is assimilated on success and rolled back on any
 * failure or cancel. A session log records the command, and on an exception a diagnostic string
 * describing the picks and the pane setting is sent with the error. The pane is hidden on every
 * exit.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ObteRo.DockablePanes;
using ObteRo.Infrastructure.Connector;
using ObteRo.Infrastructure.Routing;
using ObteRo.Selectors;
using ObteRo.Services.Routing.Settings;
using ObteRo.Utils;
using ObteRo.Application.Busduct;
using ObteRo.Application.ConnectorComponent;
using ObteRo.Application.Logging;
using ObteRo.Application.Routing;
using ObteRo.Application.Unit;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Logging;
using ObteRo.Domain.Routing;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.Unit;
using ObteRo.Domain.UncategorizedComponent;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Logging;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.Unit;
using ObteRo.Infrastructure.UncategorizedComponent;
using ObteRo.Domain.Auth;

namespace ObteRo.Commands
{
    /// <summary>
    /// ルート補完（V2）コマンド。
    /// 選択方式: ユーザーが2つの部材を選択（Pick）
    /// DockablePane を表示し、入力をDockablePaneから取得する。
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [CommandAuthorization(UserRank.PremiumUser | UserRank.Leader)]
    public class FillRouteV2Command : AuthorizedExternalCommandBase
    {
        /// <summary>
        /// Name under which the session log records the begin, end and error entries of this
        /// command.
        /// </summary>
        private const string CommandName = "ルート補完";

        protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;
            // The pane manager is looked up as an application resource and called only through
            // null-conditional operators. When no manager is registered the command still runs and
            // simply shows no pane.
            var routePaneManager = System.Windows.Application.Current?.Resources["RoutePaneManager"] as RoutePaneManager;

            var commonLogContext = CommonLogContextFactory.Create(
                commandData.Application.Application.VersionNumber,
                commandData.Application.Application.Username);
            var sessionLogService = new SessionLogApplicationService(
                new InMemorySessionLogRepository(),
                new UsageLogApplicationService(new UsageLogGateway()));
            // The returned ID ties the later EndCommand or error record to this run. EndCommand is
            // reached only on success, so cancelled and failed runs leave only the begin entry,
            // plus an error record when an exception occurred.
            var commandID = sessionLogService.BeginCommand(CommandName, commonLogContext);

            routePaneManager?.ShowForFillRouteV2();

            // The try/finally hides the pane shown above on every return, including cancellation
            // and exceptions.
            try
            {
                var service = CreateService(doc, uidoc);
                var settingsStore = new DockablePaneCommonSettingsJsonStore();
                // Declared outside the inner try so the catch block can describe whichever
                // components had been picked when the failure occurred.
                IRoutingComponent? startComponent = null;
                IRoutingComponent? endComponent = null;
                using (var transactionGroup = new TransactionGroup(doc, nameof(FillRouteV2Command)))
                {
                    transactionGroup.Start();

                    try
                    {
                        // 1. 起点側部材の選択
                        using (var trans = new Transaction(doc, "SelectStartConnector"))
                        {
                            trans.Start();
                            // A null result means no usable component was picked. Rolling back
                            // both the transaction and the group leaves the model as it was before
                            // the command.
                            startComponent = service.SelectRoutingComponent();
                            if (startComponent == null)
                            {
                                trans.RollBack();
                                transactionGroup.RollBack();
                                return Result.Cancelled;
                            }
                            trans.Commit();
                        }

                        // 2. 終点側部材の選択
                        using (var trans = new Transaction(doc, "SelectEndConnector"))
                        {
                            trans.Start();
                            endComponent = service.SelectRoutingComponent();
                            if (endComponent == null)
                            {
                                trans.RollBack();
                                transactionGroup.RollBack();
                                return Result.Cancelled;
                            }

                            // 3. 選択された部品の情報をチェック
                            var (isValid, errorMessage) = service.ValidateComponentsMatch(startComponent, endComponent);
                            // Validation runs inside the end-selection transaction, so a mismatch
                            // rolls back everything done during both picks. The returned message
                            // is shown to the user unchanged.
                            if (!isValid)
                            {
                                TaskDialog.Show("エラー", errorMessage);
                                trans.RollBack();
                                transactionGroup.RollBack();
                                return Result.Failed;
                            }

                            trans.Commit();
                        }

                        // 4. 補完タイプを判定
                        var fillType = service.DetermineFillType(startComponent, endComponent);

                        // The fill type is decided outside any transaction. None ends the command
                        // as failed, with a dialog saying that no fillable route was found.
                        if (fillType == FillTypeEnum.None)
                        {
                            TaskDialog.Show("エラー", "補完できるルートが見つかりませんでした。");
                            transactionGroup.RollBack();
                            return Result.Failed;
                        }

                        // 5. 補完の実行
                        using (var trans = new Transaction(doc, "FillRoute"))
                        {
                            trans.Start();

                            // The setting is read at fill time, so a change made in the pane
                            // during the picks still applies.
                            bool isRouteAllocationEnabled = LoadRouteAllocationSetting(settingsStore);

                            // A false return rolls back the fill transaction and the whole group,
                            // which also undoes both pick steps.
                            if (!service.ExecuteFill(fillType, startComponent, endComponent, isRouteAllocationEnabled))
                            {
                                TaskDialog.Show("エラー", "ルート補完の実行に失敗しました。");
                                trans.RollBack();
                                transactionGroup.RollBack();
                                return Result.Failed;
                            }

                            trans.Commit();
                        }

                        // 6. 終点側コネクタの接続
                        using (var trans = new Transaction(doc, "ConnectComponents"))
                        {
                            trans.Start();
                            // Only the end component is passed here, after the fill has been
                            // committed.
                            service.ConnectComponents(endComponent);
                            trans.Commit();
                        }

                        // Assimilate merges the committed inner transactions into a single undo
                        // entry.
                        transactionGroup.Assimilate();
                        // The boolean results of name resolution are not checked. Family and type
                        // names are each logged as start then end, joined by a comma, e.g. "A, B".
                        RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, startComponent.Id, out var startFamilyName, out var startTypeName);
                        RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, endComponent.Id, out var endFamilyName, out var endTypeName);
                        sessionLogService.EndCommand(
                            commandID,
                            CommandName,
                            commonLogContext,
                            familyName: $"{startFamilyName}, {endFamilyName}",
                            typeName: $"{startTypeName}, {endTypeName}");
                        return Result.Succeeded;
                    }
                    catch (Exception ex)
                    {
                        // Because the command returns Failed with this message set, Revit shows
                        // the exception text to the user.
                        message = ex.Message;
                        // The group is rolled back first, so any steps of this run that were
                        // already committed are undone before logging.
                        transactionGroup.RollBack();
                        string diagnosticInfo;
                        try
                        {
                            diagnosticInfo = BuildDiagnosticInfo(doc, startComponent, endComponent, settingsStore);
                            // The error record is sent on a worker task and waited on for at most
                            // three seconds, so the log service cannot hold up Revit longer than
                            // that. The empty catch keeps a logging failure from replacing the
                            // Failed result.
                            _ = System.Threading.Tasks.Task.Run(() => sessionLogService.RecordAndFlushErrorAsync(commandID, commonLogContext, ex, "FillRouteV2実行中", diagnosticInfo))
                                .Wait(TimeSpan.FromSeconds(3));
                        }
                        catch
                        {
                        }

                        return Result.Failed;
                    }
                }
            }
            finally
            {
                routePaneManager?.Hide();
            }
        }

        /// <summary>
        /// Builds a one-line summary of the two picks and the pane's route-allocation flag for the
        /// error log. A component that is null, or whose names cannot be resolved, is described as
        /// 未選択. Otherwise it appears as family/type plus its element ID, e.g. "F/T(ElementId:123)".
        /// </summary>
        private static string BuildDiagnosticInfo(
            Document document,
            IRoutingComponent? startComponent,
            IRoutingComponent? endComponent,
            DockablePaneCommonSettingsJsonStore dockablePaneCommonSettingsStore)
        {
            var startDescription = "未選択";
            if (startComponent != null
                && RevitElementNameResolver.TryResolveFamilyAndTypeName(document, startComponent.Id, out var startFamilyName, out var startTypeName))
            {
                startDescription = $"{startFamilyName}/{startTypeName}(ElementId:{startComponent.Id.Value})";
            }

            var endDescription = "未選択";
            if (endComponent != null
                && RevitElementNameResolver.TryResolveFamilyAndTypeName(document, endComponent.Id, out var endFamilyName, out var endTypeName))
            {
                endDescription = $"{endFamilyName}/{endTypeName}(ElementId:{endComponent.Id.Value})";
            }

            // Reading the setting here can show the load-error dialog, and when loading fails the
            // log reports true.
            var routeAllocationEnabled = LoadRouteAllocationSetting(dockablePaneCommonSettingsStore);

            return $"選択2部材[起点={startDescription}, 終点={endDescription}], Pane入力値[ルート割付={routeAllocationEnabled}]";
        }

        /// <summary>
        /// Loads the pane's shared settings and returns the route-allocation flag. Any exception
        /// while loading is shown in a dialog and the method falls back to true, so allocation
        /// stays on when the settings cannot be read.
        /// </summary>
        private static bool LoadRouteAllocationSetting(DockablePaneCommonSettingsJsonStore dockablePaneCommonSettingsStore)
        {
            try
            {
                var settings = dockablePaneCommonSettingsStore.Load();
                return settings.IsRouteAllocationEnabled;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(
                    "設定エラー",
                    "DockablePane 共通設定の読み込みに失敗しました。\n" + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Builds the object graph behind FillRouteApplicationService. One connector repository and
        /// one shape reader are shared by the joiner, duct and unit repositories. The routing
        /// component repository receives all readers and repositories together with the UI
        /// document. The conversion, elbow-route and coordination services are layered on the
        /// connector-component and busduct services, each taking the services built before it, so
        /// the construction order follows those dependencies.
        /// </summary>
        private static FillRouteApplicationService CreateService(Document document, Autodesk.Revit.UI.UIDocument uiDocument)
        {
            IComponentShapeReader componentShapeReader = new ComponentShapeReader(document);
            IComponentModelReader componentModelReader = new ComponentModelReader(document);
            IComponentTypeReader componentTypeReader = new ComponentTypeReader(document);

            ConnectorRepository connectorRepository = new ConnectorRepository(document);
            IJoinerRepository joinerRepository = new JoinerRepository(document, componentShapeReader, connectorRepository);
            IDuctRepository ductRepository = new DuctRepository(document, componentShapeReader, connectorRepository);
            IUnitRepository unitRepository = new UnitRepository(document, componentShapeReader, connectorRepository);
            IUncategorizedComponentRepository uncategorizedComponentRepository = new UncategorizedComponentRepository(document);

            IRoutingComponentRepository routingComponentRepository = new RoutingComponentRepository(
                uiDocument,
                connectorRepository,
                componentModelReader,
                componentTypeReader,
                componentShapeReader,
                ductRepository,
                joinerRepository,
                unitRepository,
                uncategorizedComponentRepository);

            var connectorComponentApplicationService = new ConnectorComponentApplicationService(joinerRepository, unitRepository);
            var busductApplicationService = new BusductApplicationService(ductRepository);
            var unitConversionApplicationService = new UnitConversionApplicationService(connectorComponentApplicationService, busductApplicationService, connectorRepository);
            var shvHdStartUnitConversionApplicationService = new ShvHdStartUnitConversionApplicationService(
                connectorComponentApplicationService,
                busductApplicationService,
                connectorRepository);
            var shvElbowRouteApplicationService = new ShvElbowRouteApplicationService(
                connectorComponentApplicationService,
                busductApplicationService,
                unitConversionApplicationService,
                connectorRepository,
                shvHdStartUnitConversionApplicationService);
            var busductModelInfoJsonStore = new BusductModelInfoJsonStore();
            // The HD length rule resolver is set through an object initializer. Each call looks up
            // the rule for a component model in the busduct model-info JSON store.
            var coordinationApplicationService = new RoutingCoordinationApplicationService(
                connectorComponentApplicationService,
                busductApplicationService,
                connectorRepository,
                routingComponentRepository,
                unitConversionApplicationService,
                shvHdStartUnitConversionApplicationService,
                shvElbowRouteApplicationService)
            {
                BusductHdLengthRuleResolver = componentModel => busductModelInfoJsonStore.GetRule(componentModel) !
            };

            return new FillRouteApplicationService(coordinationApplicationService, routingComponentRepository);
        }
    }
}
