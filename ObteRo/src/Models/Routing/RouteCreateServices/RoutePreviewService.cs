/*
 * Builds a temporary preview of a busduct route and rolls connector state back.
 * ClonePreviewFactory makes a preview factory from the live bus and connector factories by
 * carrying over their family symbol dictionaries and seeding it with the newest confirmed
 * connector. CreatePreviewAndGroup runs that factory and gathers every element it added into one
 * Revit group. RestoreConnectorCursor trims a connector list back to an earlier count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using ObteRo.Models.StructuralComponent;
using ObteRo.Models.StructuralComponent.Interfaces;
using ObteRo.Domain.Busduct;

namespace ObteRo.Models.Routing.RouteCreateServices
{
    internal class RoutePreviewService
    {
        /// <summary>
        /// Finds the new elements by diffing all non-type element ids before and after the factory
        /// call, so anything else added in between is caught too. Revit allows document changes
        /// only inside a transaction, so the caller must have one open. When nothing was added, it
        /// returns an empty set and InvalidElementId.
        /// </summary>
        public (HashSet<ElementId> previewIds, ElementId groupId) CreatePreviewAndGroup(
            BusDuctConnectorFactory prevFactory,
            XYZ start,
            XYZ end,
            bool isRouteAllocationEnabled = true)
        {
            Document doc = Utils.RevitApi.Uiapp.ActiveUIDocument.Document;

            var beforeIds = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToHashSet();

            prevFactory.CreateBusDuctAndPJ(
                start,
                end,
                new List<XYZ>(),
                null,
                isRouteAllocationEnabled);

            var afterIds = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToHashSet();

            var previewIds = new HashSet<ElementId>(afterIds);
            previewIds.ExceptWith(beforeIds);

            ElementId groupId = ElementId.InvalidElementId;
            // NewGroup is only called with a non-empty list; the null check keeps InvalidElementId
            // if no group comes back.
            if (previewIds.Count > 0)
            {
                var g = doc.Create.NewGroup(previewIds.ToList());
                groupId = g?.Id ?? ElementId.InvalidElementId;
            }

            return (previewIds, groupId);
        }

        /// <summary>
        /// DB.Document は Duplicate / new Document(SourceDocument) を持たないため、
        /// FamilySymbol Dictionary を Reflection / Public API でコピーしてクローンを作る。
        /// </summary>
        public BusDuctConnectorFactory ClonePreviewFactory(
            BusDuctFactory liveBus,
            ConnectorFactory liveConn,
            BusductHdLengthRuleValueObject hdLengthRule = null)
        {
            // Both factories are required; hdLengthRule may be null and is handed to the result
            // unchanged.
            if (liveBus == null) throw new ArgumentNullException(nameof(liveBus));
            if (liveConn == null) throw new ArgumentNullException(nameof(liveConn));
            BusDuctFactory previewBus     = new BusDuctFactory();
            ConnectorFactory   previewConn = new ConnectorFactory();
            
            IUpstreamConnectorResolver resolver  = new UpstreamConnectorResolver();
            // The converter is given the new preview factories, not the live ones.
            IUnitConversionService     converter = new UnitConversionService(previewBus, previewConn, resolver);

            // FamilySymbol Dictionary のコピー（Public API → Reflection の順）
            var copyErrors = new List<string>();

            // A failed copy with a non-empty message is collected, and both copies run before
            // anything is thrown, so one exception reports both failures.
            string busErr;
            if (!TryCloneFamilySymbols(liveBus, previewBus, out busErr))  
                if (!string.IsNullOrEmpty(busErr)) copyErrors.Add($"BusDuctFactory symbols copy failed: {busErr}");

            string connErr;
            if (!TryCloneFamilySymbols(liveConn, previewConn, out connErr))  
                if (!string.IsNullOrEmpty(connErr)) copyErrors.Add($"ConnectorFactory symbols copy failed: {connErr}");

            if (copyErrors.Count > 0)
                throw new InvalidOperationException(string.Join("\n", copyErrors));

            // 直前確定分のコネクタ
            if (liveConn.Connectors == null || liveConn.Connectors.Count == 0)
                throw new InvalidOperationException(
                    $"ClonePreviewFactory: {nameof(liveConn)}.Connectors is empty.");

            // Reading Origin and CoordinateSystem forces access to the newest connector, so one
            // that has become unusable throws here. That exception, or a missing or invalid owner,
            // is rethrown as InvalidOperationException with the cause attached.
            try
            {
                var upstream = liveConn.Connectors[liveConn.Connectors.Count - 1].SecondaryConnector;
                _ = upstream.Origin;
                _ = upstream.CoordinateSystem;

                if (upstream.Owner == null || !upstream.Owner.IsValidObject)
                    throw new InvalidOperationException("ClonePreviewFactory: newest connector owner is invalid.");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "ClonePreviewFactory: newest connector is invalid.", ex);
            }

            // The same SecondaryConnector checked above becomes the preview connector factory's
            // first selected connector.
            previewConn.SetFirstSelectedConnector(
                liveConn.Connectors[liveConn.Connectors.Count - 1].SecondaryConnector);

            return new BusDuctConnectorFactory(
                previewBus,
                previewConn,
                converter)
            {
                HdLengthRule = hdLengthRule
            };
        }

        /// <summary>
        /// FamilySymbol Dictionary を src から dst へコピーする。
        /// 戦略順：
        ///  1) 公開メソッド GetFamilySymbols() / SetFamilySymbols(dict)  ← 利用可能なら優先
        ///  2) プライベートフィールド _familySymbols / familySymbols       ← フォールバック
        /// </summary>
        bool TryCloneFamilySymbols(object srcFactory, object dstFactory, out string error)
        {
            // Returns true as soon as either strategy succeeds, and error may then still hold a
            // message from a failed first strategy. On failure, messages from both strategies are
            // joined by newlines and passed back through error.
            error = null;
            if (srcFactory == null) { error = "srcFactory is null."; return false; }
            if (dstFactory == null) { error = "dstFactory is null."; return false; }

            // ── 1) 公開メソッド優先 ──
            try
            {
                // The lookups include non-public instance methods, so the pair is found whatever
                // its visibility. Both must exist, the getter on the source type and the setter on
                // the destination type.
                var getMethod = srcFactory.GetType().GetMethod(
                    "GetFamilySymbols",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var setMethod = dstFactory.GetType().GetMethod(
                    "SetFamilySymbols",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (getMethod != null && setMethod != null)
                {
                    object srcObj = getMethod.Invoke(srcFactory, null);
                    if (srcObj == null)
                    {
                        error = "GetFamilySymbols() returned null.";
                    }
                    else if (!IsExpectedDict(srcObj))
                    {
                        error = $"GetFamilySymbols() returned unexpected type: {srcObj.GetType().FullName}";
                    }
                    else
                    {
                        setMethod.Invoke(dstFactory, new object[] { srcObj });
                        return true;
                    }
                }
                else
                {
                    // When either method is missing, error records which ones, and control falls
                    // through to the field strategy.
                    if (getMethod == null) error = "Method GetFamilySymbols not found on srcFactory.";
                    if (setMethod == null) error = (error == null ? "" : error + " ") + "Method SetFamilySymbols not found on dstFactory.";
                }
            }
            catch (TargetInvocationException tie)
            {
                // Invoke wraps exceptions thrown by the called method in
                // TargetInvocationException, so the inner message is preferred, followed by the
                // full exception text.
                error = $"Public API path failed (invocation): {tie.InnerException?.Message ?? tie.Message}\n{tie}";
            }
            catch (Exception ex)
            {
                error = $"Public API path failed: {ex.Message}\n{ex}";
            }

            // ── 2) フィールド反射フォールバック ──
            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                // On each type the underscored field name is tried first, then the plain one.
                var srcField = srcFactory.GetType().GetField("_familySymbols", flags)
                             ?? srcFactory.GetType().GetField("familySymbols", flags);
                var dstField = dstFactory.GetType().GetField("_familySymbols", flags)
                             ?? dstFactory.GetType().GetField("familySymbols", flags);

                if (srcField == null || dstField == null)
                {
                    var missing = (srcField == null ? "src:_familySymbols/familySymbols " : "") +
                                  (dstField == null ? "dst:_familySymbols/familySymbols" : "");
                    // Example: a source with neither field and a destination with _familySymbols
                    // give "field not found (src:_familySymbols/familySymbols)", with Trim
                    // removing the trailing space.
                    error = (error == null ? "" : error + "\n") + $"Reflection path failed: field not found ({missing.Trim()}).";
                    return false;
                }

                object srcObj = srcField.GetValue(srcFactory);
                if (srcObj == null)
                {
                    error = (error == null ? "" : error + "\n") + "Reflection path failed: source field value is null.";
                    return false;
                }

                if (!IsExpectedDict(srcObj))
                {
                    error = (error == null ? "" : error + "\n") + $"Reflection path failed: unexpected field type {srcObj.GetType().FullName}.";
                    return false;
                }

                // The destination field is set to the same dictionary instance as the source, so
                // both factories share one dictionary and later changes through either are seen by
                // the other.
                dstField.SetValue(dstFactory, srcObj);
                return true;
            }
            catch (TargetInvocationException tie)
            {
                error = (error == null ? "" : error + "\n") + $"Reflection path failed (invocation): {tie.InnerException?.Message ?? tie.Message}\n{tie}";
                return false;
            }
            catch (FieldAccessException fae)
            {
                error = (error == null ? "" : error + "\n") + $"Reflection path failed (access): {fae.Message}\n{fae}";
                return false;
            }
            catch (Exception ex)
            {
                error = (error == null ? "" : error + "\n") + $"Reflection path failed: {ex.Message}\n{ex}";
                return false;
            }

            // ── 型チェック ──
            // IDictionary<string, FamilySymbol> を実装していれば受け付ける。
            bool IsExpectedDict(object obj)
            {
                // Any runtime type implementing IDictionary<string, FamilySymbol> passes; keys and
                // values are not inspected.
                return obj is System.Collections.Generic.IDictionary<string, Autodesk.Revit.DB.FamilySymbol>;
            }
        }

        public void RestoreConnectorCursor(
            List<ConnectorBase> connectors,
            int cursor)
        {
            // Truncates the list in place to its first cursor entries, with cursor clamped to
            // 0..Count. Example: with five connectors, cursor 3 removes indices 3 and 4, cursor −2
            // clears the list and cursor 9 removes nothing. A null list is ignored.
            if (connectors == null)
            {
                return;
            }

            if (cursor < 0)
            {
                cursor = 0;
            }

            if (cursor > connectors.Count)
            {
                cursor = connectors.Count;
            }

            int removeCount = connectors.Count - cursor;
            if (removeCount > 0)
            {
                connectors.RemoveRange(cursor, removeCount);
            }
        }
    }
}
