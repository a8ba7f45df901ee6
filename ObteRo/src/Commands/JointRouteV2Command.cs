/*
 * Joins routes at JOINT or PJ joiners that are picked one after another until the user picks no
 * joiner. For each pick it finds the components on both ends, validates the join conditions, takes
 * the terminal connectors, runs the join and connects the result to those connectors. Each stage
 * has its own transaction under a per-iteration transaction group. A successful join is
 * assimilated and the loop asks for the next joiner, while a rejected pick rolls back only that
 * iteration. The session log collects the family and type names of every joined joiner and ends
 * the command with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Infrastructure.Connector;
using ObteRo.Utils;
using ObteRo.Application.Busduct;
using ObteRo.Application.Logging;
using ObteRo.Application.Routing;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Joiner;
using ObteRo.Domain.Logging;
using ObteRo.Domain.Routing;
using ObteRo.Domain.Unit;
using ObteRo.Infrastructure.Busduct;
using ObteRo.Infrastructure.Family;
using ObteRo.Infrastructure.Joiner;
using ObteRo.Infrastructure.Logging;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.Unit;
using ObteRo.Domain.Auth;
using ObteRo.Domain.StructuralComponent;

namespace ObteRo.Commands
{
    /// <summary>
    /// ルート結合（V2）コマンド。
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [CommandAuthorization(UserRank.PremiumUser | UserRank.Leader)]
    public class JointRouteV2Command : AuthorizedExternalCommandBase
    {
        /// <summary>
        /// Name used for the begin, end and error entries in the session log.
        /// </summary>
        private const string CommandName = "ルート結合";

        protected override Result ExecuteAuthorized(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;
            var commonLogContext = CommonLogContextFactory.Create(
                commandData.Application.Application.VersionNumber,
                commandData.Application.Application.Username);
            var sessionLogService = new SessionLogApplicationService(
                new InMemorySessionLogRepository(),
                new UsageLogApplicationService(new UsageLogGateway()));
            var commandID = sessionLogService.BeginCommand(CommandName, commonLogContext);
            // Collects one family/type pair per completed join across all iterations, for the
            // final EndCommand record.
            var joinedComponentPairs = new List<(string FamilyName, string TypeName)>();

            // The service and its repositories are built once and reused by every iteration.
            var service = CreateService(doc, uidoc);

            while (true)
            {
                // These are reset at the top of each iteration, so a rejected or failed pick never
                // carries values into the next one.
                RoutingJoinerEntity? joiner = null;
                IRoutingComponent? startComponent = null;
                IRoutingComponent? endComponent = null;
                ConnectorEntity? startConnector = null;
                ConnectorEntity? endConnector = null;
                var currentFamilyName = string.Empty;
                var currentTypeName = string.Empty;

                using (var transactionGroup = new TransactionGroup(doc, nameof(JointRouteV2Command)))
                {
                    transactionGroup.Start();

                    try
                    {
                        // 1. JOINT/PJ の選択
                        using (var trans = new Transaction(doc, "SelectJoiner"))
                        {
                            trans.Start();
                            joiner = service.SelectJoinerForRouteJoin();
                            if (joiner == null)
                            {
                                trans.RollBack();
                                transactionGroup.RollBack();
                                // Picking no joiner is the normal way to finish, so the command
                                // reports Succeeded and logs every join made so far. Earlier joins
                                // were already assimilated and stay in the model.
                                EndCommandWithJoinedComponents(sessionLogService, commandID, commonLogContext, joinedComponentPairs);
                                return Result.Succeeded;
                            }
                            RevitElementNameResolver.TryResolveFamilyAndTypeName(doc, joiner.Id, out currentFamilyName, out currentTypeName);

                            // 2. 両端の構成部材を取得
                            var (start, end) = service.GetConnectedComponents(joiner);
                            startComponent = start;
                            endComponent = end;

                            if (startComponent == null || endComponent == null)
                            {
                                // The dialog names the joiner kind: JOINT when the type is Joint,
                                // and PJ for anything else.
                                var jointTypeName = joiner.JoinerType == JoinerTypeEnum.Joint ? "JOINT" : "PJ";
                                TaskDialog.Show("エラー", "選択した" + jointTypeName + "の両端に構成部材が接続されている必要があります。");
                                trans.RollBack();
                                transactionGroup.RollBack();
                                // continue restarts the loop with a fresh transaction group, so
                                // the user can pick another joiner without leaving the command.
                                continue;
                            }

                            // 3. 結合条件をチェック
                            var (isValid, errorMessage) = service.ValidateJointRouteConditions(joiner, startComponent, endComponent);
                            if (!isValid)
                            {
                                TaskDialog.Show("エラー", errorMessage);
                                trans.RollBack();
                                transactionGroup.RollBack();
                                continue;
                            }

                            // 4. 終端コネクタを取得
                            (startConnector, endConnector) = service.GetTerminalConnectors(joiner, startComponent, endComponent);

                            // The selection stage is committed with the terminal connectors
                            // already captured. They are used after the join to connect its
                            // result.
                            trans.Commit();
                        }

                        // 5. 結合の実行
                        using (var trans = new Transaction(doc, "JointRoute"))
                        {
                            trans.Start();

                            var jointResult = service.ExecuteJoint(joiner, startComponent, endComponent);
                            if (jointResult == null)
                            {
                                TaskDialog.Show("エラー", "ルート結合の実行に失敗しました。");
                                trans.RollBack();
                                transactionGroup.RollBack();
                                continue;
                            }

                            trans.Commit();

                            // 6. 結合結果のコネクタを飛び先の部品に接続
                            joinedComponentPairs.Add((currentFamilyName, currentTypeName));
                            using (var trans2 = new Transaction(doc, "ConnectResult"))
                            {
                                trans2.Start();
                                service.ConnectMergeResult(jointResult.Value, startConnector!, endConnector!);
                                trans2.Commit();
                            }

                            // Assimilating turns each join, with its selection and connection
                            // steps, into a single undo entry. A failure in a later iteration
                            // therefore does not undo it.
                            transactionGroup.Assimilate();
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        message = ex.Message;
                        transactionGroup.RollBack();
                        // On an exception the pending begin record is written, then the command is
                        // ended with the joins completed so far, and then the error is sent. Only
                        // the current iteration is rolled back, so joins from earlier iterations
                        // remain.
                        sessionLogService.RecordPendingBeginOnError(commandID, commonLogContext);
                        EndCommandWithJoinedComponents(sessionLogService, commandID, commonLogContext, joinedComponentPairs);
                        try
                        {
                            // The error record is sent on a worker task with a three-second wait,
                            // and the empty catch stops a logging failure from masking the Failed
                            // result.
                            _ = System.Threading.Tasks.Task.Run(() => sessionLogService.RecordAndFlushErrorAsync(commandID, commonLogContext, ex, "JointRouteV2実行中"))
                                .Wait(TimeSpan.FromSeconds(3));
                        }
                        catch
                        {
                        }

                        return Result.Failed;
                    }
                }
            }
        }

        /// <summary>
        /// Ends the session log entry with the joined names. For joins A/X and B/Y the family name
        /// is "A, B" and the type name is "X, Y". With no joins, both are null.
        /// </summary>
        private static void EndCommandWithJoinedComponents(
            SessionLogApplicationService sessionLogService,
            Guid commandID,
            CommonLogContextValueObject context,
            IReadOnlyList<(string FamilyName, string TypeName)> joinedComponents)
        {
            var combinedFamilyName = joinedComponents.Count > 0
                ? string.Join(", ", joinedComponents.Select(c => c.FamilyName))
                : null;
            var combinedTypeName = joinedComponents.Count > 0
                ? string.Join(", ", joinedComponents.Select(c => c.TypeName))
                : null;

            sessionLogService.EndCommand(commandID, CommandName, context, combinedFamilyName, combinedTypeName);
        }

        /// <summary>
        /// Builds the join service. The connector repository and shape reader are shared by the
        /// duct, joiner and unit repositories and by the joiner selector, which also receives the
        /// UI document.
        /// </summary>
        private static JointRouteApplicationService CreateService(Document document, Autodesk.Revit.UI.UIDocument uiDocument)
        {
            IComponentShapeReader csr = new ComponentShapeReader(document);

            ConnectorRepository connectorRepository = new ConnectorRepository(document);
            IDuctRepository ductRepository = new DuctRepository(document, csr, connectorRepository);
            JoinerRepository joinerRepository = new JoinerRepository(document, csr, connectorRepository);
            IShvUnitRepository unitRepository = new UnitRepository(document, csr, connectorRepository);

            IJoinerSelector joinerSelector = new JoinerSelector(uiDocument, csr, joinerRepository, connectorRepository);

            return new JointRouteApplicationService(
                joinerSelector,
                connectorRepository,
                ductRepository,
                joinerRepository,
                unitRepository);
        }
    }
}
