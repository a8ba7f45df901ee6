/*
 * Builds throwaway preview routes inside a Revit SubTransaction and groups the parts each one
 * creates so the user can click a route. Everything is then rolled back, and only the chosen point
 * list is returned. The connector and busduct factories' lists are shared state. Their counts are
 * recorded before building and used to find the newly added entries. RestoreCursor trims the lists
 * back to those counts after a rollback, so they stop referencing rolled-back elements. A
 * SubTransaction can only start while a Transaction is open, so callers must already be inside
 * one.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using ZalsaRoAddin.ViewModels;
using ObteRo.Models.StructuralComponent;
using ObteRo.Utils;
using System;
using System.Collections.Generic;

namespace ObteRo.Models.Routing.Stretch
{
    /// <summary>
    /// プレビュー（ルート試作）トランザクション内での構築と、ユーザーへの候補確認・
    /// 選択(ピック)処理を担当するサービス。（SubTransactionの管理・下書き状態のキャンセル操作など）
    /// </summary>
    internal class PreviewService
    {
        private readonly BusductStretchService _core;
        private readonly BusDuctFactory _busDuctFactory;
        private readonly ConnectorFactory _connectorFactory;
        private readonly PreviewFocusSupportService _corridorService;
        private readonly StretchParameters _parameters;

        public PreviewService(
            BusductStretchService core,
            BusDuctFactory busDuctFactory,
            ConnectorFactory connectorFactory,
            PreviewFocusSupportService corridor,
            StretchParameters param)
        {
            _core = core;
            _busDuctFactory = busDuctFactory;
            _connectorFactory = connectorFactory;
            _corridorService = corridor;
            _parameters = param;
        }

        /// <summary>
        /// 指定したストレッチ経路から部品を生成し、結果として生じた部品からグループを生成します。
        /// </summary>
        public (HashSet<ElementId> childIds, ElementId groupId) CreatePreviewGroupForPath(
            Document doc,
            List<XYZ> stretchPath,
            int cursorConnBefore,
            int cursorBusBefore,
            IList<XYZ> focusPolyline = null)
        {
            // Regenerate brings the new elements' locations up to date before they are measured
            // against the focus corridor.
            _core.CreateComponentFromStretchPath(stretchPath);

            doc.Regenerate();

            var createdElementIds = new HashSet<ElementId>();

            // Only entries appended after the recorded counts belong to this preview; earlier
            // entries are existing parts.
            for (int i = cursorConnBefore; i < _connectorFactory.Connectors.Count; i++)
            {
                var connectorBase = _connectorFactory.Connectors[i];
                var familyInstance = connectorBase.FamilyInstance;
                if (familyInstance != null) createdElementIds.Add(familyInstance.Id);
            }

            for (int i = cursorBusBefore; i < _busDuctFactory.BusDucts.Count; i++)
            {
                var busDuctComponent = _busDuctFactory.BusDucts[i];
                var familyInstance = busDuctComponent.FamilyInstance;
                if (familyInstance != null) createdElementIds.Add(familyInstance.Id);
            }

            // 新規部品から、ポリラインコリドー外の部品を除去
            if (focusPolyline != null && focusPolyline.Count >= 2)
            {
                // Ids to drop are gathered first because a HashSet cannot be changed while it is
                // enumerated; ids that no longer resolve to a FamilyInstance stay in the group.
                var removeCandidates = new List<ElementId>();
                foreach (var id in createdElementIds)
                {
                    var familyInstance = doc.GetElement(id) as FamilyInstance;
                    if (familyInstance != null && !_corridorService.IntersectsFocusCorridor(familyInstance, focusPolyline, _parameters.PreviewFocusTolFt))
                    {
                        removeCandidates.Add(id);
                    }
                }

                foreach (var id in removeCandidates)
                {
                    createdElementIds.Remove(id);
                }
            }

            // The returned ids are exactly the grouped ones, after corridor filtering.
            var group = doc.Create.NewGroup(createdElementIds);
            return (createdElementIds, group.Id);
        }

        /// <summary>
        /// Short と Long の 2 経路からのプレビューを行い、ユーザーにどちらを採用するか選ばせます。
        /// </summary>
        public bool TryPreviewPickShortOrLong(
            Document doc,
            List<XYZ> pathShort,
            List<XYZ> pathLong,
            IList<XYZ> focusShort,
            IList<XYZ> focusLong,
            string prompt,
            out List<XYZ> pickedPath)
        {
            // The short path is the default result, including when the user picks the short group.
            pickedPath = pathShort;

            int cursorConnBefore = _connectorFactory.Connectors.Count;
            int cursorBusBefore = _busDuctFactory.BusDucts.Count;

            ElementId gidShort = null;
            ElementId gidLong = null;

            using (var subTran = new SubTransaction(doc))
            {
                subTran.Start();
                (_, gidShort) = CreatePreviewGroupForPath(doc, pathShort, cursorConnBefore, cursorBusBefore, focusShort);

                // Trimming the lists between previews keeps the short preview's parts out of the
                // long preview's group; their elements stay in the document until rollback.
                // Without focusLong the long path itself is used as the corridor, whereas a null
                // focusShort disables filtering.
                if (pathLong != null)
                {
                    this.RestoreCursor(_connectorFactory.Connectors, cursorConnBefore);
                    this.RestoreCursor(_busDuctFactory.BusDucts, cursorBusBefore);
                    (_, gidLong) = CreatePreviewGroupForPath(doc, pathLong, cursorConnBefore, cursorBusBefore, focusLong ?? pathLong);
                }

                Reference selectedRef;
                try
                {
                    // The selection filter limits picking to the two preview groups.
                    selectedRef = RevitApi.Uiapp.ActiveUIDocument.Selection.PickObject(
                        ObjectType.Element,
                        new GroupOnlySelectionFilter(gidShort, gidLong),
                        prompt);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    subTran.RollBack();
                    this.RestoreCursor(_connectorFactory.Connectors, cursorConnBefore);
                    this.RestoreCursor(_busDuctFactory.BusDucts, cursorBusBefore);
                    return false;
                }

                var selectedGroup = doc.GetElement(selectedRef) as Group;
                // Any pick that does not resolve to the long group falls back to the short path.
                bool isChosenLong = (selectedGroup != null) &&
                                    (gidLong != null) &&
                                    (selectedGroup.Id == gidLong);

                // Both previews are rolled back whichever is chosen, and the lists trimmed again;
                // only the point list leaves this method.
                subTran.RollBack();
                this.RestoreCursor(_connectorFactory.Connectors, cursorConnBefore);
                this.RestoreCursor(_busDuctFactory.BusDucts, cursorBusBefore);

                pickedPath = isChosenLong && pathLong != null ? pathLong : pathShort;
                return true;
            }
        }

        /// <summary>
        /// Example: with 12 entries and cursor 9, entries 9 to 11 are removed; a cursor beyond
        /// Count removes nothing, and a negative one clears the list.
        /// </summary>
        private void RestoreCursor<T>(List<T> list, int cursor)
        {
            if (list == null) return;
            if (cursor < 0) cursor = 0;
            if (cursor > list.Count) cursor = list.Count;
            int removeCount = list.Count - cursor;
            if (removeCount > 0)
            {
                list.RemoveRange(cursor, removeCount);
            }
        }
    }
}
