/*
 * Reads a Revit document to walk busduct runs and the connector components that join them, for
 * stretch routing. Both walks repeat the same two steps. GetFirstConnectedComponent finds the
 * component on one side of a duct. GetConnectedDuctFromComponent then follows that component's
 * primary (upstream) or secondary (downstream) connector to the next busduct, which
 * CreateBusductEntity rebuilds from its family instance. GetOrderedDuctsIfContinuous puts a
 * selection into run order, and GroupDuctsByDirection splits an ordered run where the joining
 * shape changes. GetRequiredConnectorComponentsForStretch collects components until enough
 * connection points are found, and revisiting a component on that walk raises
 * InvalidStretchRouteException.
 */
using System.Linq;
using ObteRo.Domain.Busduct;
using ObteRo.Domain.ConnectorComponent;
using ObteRo.Domain.Connector;
using ObteRo.Domain.Instance;
using ObteRo.Domain.StructuralComponent;
using ObteRo.Domain.StretchRouting;
using ObteRo.Infrastructure.ConnectorComponent;
using ObteRo.Infrastructure.StructuralComponent;
using ObteRo.Infrastructure.Geometry;

using Autodesk.Revit.DB;
using ObteRo.Domain.Geometry;

namespace ObteRo.Infrastructure.StretchRouting
{
    using Connector = Autodesk.Revit.DB.Connector;
    /// <summary>
    /// ストレッチ用の構成部品リポジトリ実装
    /// </summary>
    public class StretchComponentRepository
        : ConnectorComponentRepository,
            IStretchComponentRepository
    {
        /// <summary>
        /// Passes the document to the base repository; the inherited Doc is what
        /// GetConnectedDuctFromComponent uses to resolve elements.
        /// </summary>
        public StretchComponentRepository(Document doc)
            : base(doc)
        {
        }

        /// <summary>
        /// バスダクトを方向別にグループ化する
        /// </summary>
        public IReadOnlyList<IReadOnlyList<RoutingBusductEntity>> GroupDuctsByDirection(
            IReadOnlyList<RoutingBusductEntity> orderedDucts
        )
        {
            // Expects ducts already in run order, such as the result of
            // GetOrderedDuctsIfContinuous; each duct from the second on is judged only by the
            // component on its own upstream side.
            ArgumentNullException.ThrowIfNull(orderedDucts);

            if (orderedDucts.Count == 0)
            {
                return Array.Empty<IReadOnlyList<RoutingBusductEntity>>();
            }

            var groups = new List<List<RoutingBusductEntity>>();
            var currentGroup = new List<RoutingBusductEntity>();

            for (int i = 0; i < orderedDucts.Count; i++)
            {
                var duct = orderedDucts[i];

                // 最初のダクトは常に現在グループに追加
                if (i == 0)
                {
                    currentGroup.Add(duct);
                    continue;
                }

                // Example: for [A, B, C] where B's upstream component is a PJ and C's is an HL, B
                // joins A's group and C opens a new one, giving [[A, B], [C]].
                var connectedComponent = GetFirstConnectedComponent(duct, isUpstream: true);

                // 繋がる構成部品があり、角度変化なしなら同じグループに追加
                if (connectedComponent != null
                    && IsSameDirectionConnector(connectedComponent.Shape))
                {
                    // Only PJ, JOINT, HZ(U) and VZ(U) joins keep a duct in the current group; any
                    // other shape, or no connected part at all, starts a new group with this duct.
                    currentGroup.Add(duct);
                }
                else
                {
                    // グループ終了
                    groups.Add(currentGroup);
                    currentGroup = [duct];
                }
            }

            // 最後のグループを追加
            if (currentGroup.Count > 0)
            {
                // currentGroup holds at least the duct that opened it at this point, so the last
                // group is never dropped.
                groups.Add(currentGroup);
            }

            return groups;
        }

        /// <summary>
        /// 選択されたダクトから、繋がりのあるダクトを取得する
        /// </summary>
        public IReadOnlyList<RoutingBusductEntity>? GetOrderedDuctsIfContinuous(
            IReadOnlyList<RoutingBusductEntity> selectedDucts)
        {
            // Returns null when the selection is not one contiguous stretch of a single run.
            ArgumentNullException.ThrowIfNull(selectedDucts);

            if (selectedDucts.Count == 0)
            {
                return Array.Empty<RoutingBusductEntity>();
            }

            // A single selected duct is returned as given, with no document lookup.
            if (selectedDucts.Count == 1)
            {
                return selectedDucts;
            }

            // 1. 最初のダクトを取得
            var firstDuct = selectedDucts[0];

            // 2. 上流にあるダクトを反対方向から順に取得してリストの先頭に追加
            var allDucts = new List<RoutingBusductEntity>();

            // GetAllConnectedDucts lists upstream ducts nearest first, so reversing puts the
            // farthest upstream duct at index 0 and the list reads in run order up to firstDuct.
            allDucts.AddRange(GetAllConnectedDucts(firstDuct, isUpstream: true));
            allDucts.Reverse();

            // 3. 再び最初の要素を追加
            allDucts.Add(firstDuct);

            // 4. 再び最初の要素から下流にあるダクトを順に取得して追加
            allDucts.AddRange(GetAllConnectedDucts(firstDuct, isUpstream: false));

            // 5. selectedDucts の件数分の要素を取得して徐々にずらしていく
            var selectedIds = new HashSet<long>(
                selectedDucts.Select(d => d.Id!.Value)
            );

            // Counting distinct ids means a selection that repeats a duct still matches a window
            // of its distinct ducts.
            int count = selectedIds.Count;

            // Slides a window of count ducts along the run. Example: run [A, B, C, D, E] and
            // selection {D, B, C}, count 3: window A,B,C fails, B,C,D matches, and [B, C, D] is
            // returned in run order. A selection such as {A, C} matches no window and ends in
            // null. If count exceeds the run length, the loop never runs.
            for (int startIndex = 0; startIndex <= allDucts.Count - count; startIndex++)
            {
                var candidateDucts = new List<RoutingBusductEntity>();
                candidateDucts.AddRange(
                    allDucts.Skip(startIndex)
                        .Take(count)
                );

                var candidateIds = new HashSet<long>(
                    candidateDucts.Select(d => d.Id!.Value)
                );

                // 一致判定
                if (selectedIds.SetEquals(candidateIds))
                {
                    return candidateDucts;
                }
            }

            // 6. 見つからなかった場合は null
            return null;
        }

        /// <summary>
        /// 引き伸ばしに必要なターゲット構成部品を取得する
        /// </summary>
        public IReadOnlyList<ConnectorComponentEntityBase> GetRequiredConnectorComponentsForStretch(
            IDuctEntity duct,
            bool isUpstream
        )
        {
            ArgumentNullException.ThrowIfNull(duct);

            var requiredComponents = new List<ConnectorComponentEntityBase>();
            // Returns an empty list when nothing is connected on the requested side of the duct.
            var currentComponent = GetFirstConnectedComponent(duct, isUpstream);

            if (currentComponent == null)
            {
                return requiredComponents;
            }

            // 最初の構造体による必要コネクタ数
            int requiredConnectionPointCount = IsPJ(currentComponent) ? 2 : 3;
            // The target starts at 2 connection points when the first component is a PJ or JOINT
            // and at 3 otherwise; later PJ or unit shapes can raise it.
            int foundConnectionPointCount = 0;

            while (currentComponent != null)
            {
                // Example with assumed counts: a first HL with ConnectionPointCount 1 sets the
                // target to 3 and found to 1. If the next is a PJ with count 2, remaining is 2, so
                // the target rises to 4, found reaches 3, and the walk goes on to a third
                // component. A first PJ with count 2 meets its target of 2 at once and returns one
                // item.
                int remainingRequiredCount = requiredConnectionPointCount - foundConnectionPointCount;

                // 最初の構造体以外で PJ または弊社製品が要求されている場合は要素数カウントを 1 増やす
                // 「残された必要カウントが 1 より大きい」 && 「候補が PJ or 弊社製品 && 確定リストにすでに追加されている」場合のみ
                if (requiredComponents.Count > 0 && remainingRequiredCount > 1 &&  IsPJOrUnit(currentComponent))
                {
                    requiredConnectionPointCount++;
                }

                // 構成部品のコネクタ数を加算
                foundConnectionPointCount += currentComponent.ConnectionPointCount;

                requiredComponents.Add(currentComponent);

                // 必要数に達したら終了
                if (foundConnectionPointCount >= requiredConnectionPointCount)
                {
                    break;
                }

                // 次の構成部品を取得（最後の構成部品でなければ続行）
                currentComponent = GetNextConnectedComponent(
                    currentComponent,
                    isUpstream,
                    requiredComponents
                );
            }

            // The loop also ends below the target when no next component is reachable, so callers
            // can receive a partial list.
            return requiredComponents;
        }

        /// <summary>
        /// 指定された構成部品から引き伸ばすための次の構成部品を取得する
        /// </summary>
        public ConnectorComponentEntityBase? GetAdjacentStretchComponent(
            ConnectorComponentEntityBase component,
            bool isUpstream,
            IReadOnlyList<ConnectorComponentEntityBase> existingComponents
        )
        {
            ArgumentNullException.ThrowIfNull(component);
            ArgumentNullException.ThrowIfNull(existingComponents);

            // The existing components are copied into a new List because GetNextConnectedComponent
            // takes a List; the caller's list is left unchanged.
            return GetNextConnectedComponent(component, isUpstream, existingComponents.ToList());
        }

        /// <summary>
        /// 指定された構成部品から引き伸ばすための次のダクトを取得する
        /// </summary>
        public RoutingBusductEntity? GetAdjacentDuct(
            ConnectorComponentEntityBase component,
            bool isUpstream
        )
        {
            ArgumentNullException.ThrowIfNull(component);

            // Returns null when the chosen connector leads to no busduct, such as at a run end or
            // when the neighbour is another kind of element.
            return GetConnectedDuctFromComponent(component, isUpstream);
        }

        /// <summary>
        /// 次の構成部品を取得（既存リスト対応版）
        /// </summary>
        private ConnectorComponentEntityBase? GetNextConnectedComponent(
            ConnectorComponentEntityBase currentComponent,
            bool isUpstream,
            List<ConnectorComponentEntityBase> existingComponents
        )
        {
            // Steps from the component to the duct on the requested side, then to the component on
            // that duct's same side, so one call advances one component along the run.
            var connectedDuct = GetConnectedDuctFromComponent(currentComponent, isUpstream);

            // 構造体に繋がるダクトがない場合は null を返す
            if (connectedDuct == null)
            {
                return null;
            }

            var nextComponent = GetFirstConnectedComponent(connectedDuct, isUpstream);

            // 構成部品がない場合は null を返す
            if (nextComponent == null)
            {
                return null;
            }

            // 既存リストに存在するか、双方向に引き伸ばされていないか確認
            if (existingComponents.Any(c => c!.Id!.Value == nextComponent.Id!.Value))
            {
                // A component already collected means the walk has come back on itself; stopping
                // here keeps the loop in GetRequiredConnectorComponentsForStretch from cycling
                // endlessly.
                throw new InvalidStretchRouteException(
                    "既存の系統が不正な接続方法になっているため、ストレッチを中断します。"
                );
            }

            return nextComponent;
        }

        /// <summary>
        /// PJ であるか取得
        /// </summary>
        private static bool IsPJ(ConnectorComponentEntityBase component)
        {
            // JOINT counts the same as PJ; this decides the starting target of 2 in
            // GetRequiredConnectorComponentsForStretch.
            return component.Shape is ComponentShape.PJ or ComponentShape.JOINT;
        }

        /// <summary>
        /// PJ あるいは弊社製品であるか取得
        /// </summary>
        private static bool IsPJOrUnit(ConnectorComponentEntityBase component)
        {
            // Covers every shape accepted by IsSameDirectionConnector, plus LL, LL_H and the four
            // HLVL unit shapes; it is used only to raise the connection point target.
            return component.Shape switch
            {
                ComponentShape.PJ
                or ComponentShape.JOINT
                or ComponentShape.HZ
                or ComponentShape.VZ
                or ComponentShape.HZU
                or ComponentShape.VZU
                or ComponentShape.HLVLUL
                or ComponentShape.HLVLUR
                or ComponentShape.HLVLL
                or ComponentShape.HLVLR
                or ComponentShape.LL
                or ComponentShape.LL_H => true,
                _ => false
            };
        }

        /// <summary>
        /// 指定方向に繋がるすべてのダクトを取得
        /// </summary>
        private List<RoutingBusductEntity> GetAllConnectedDucts(
            RoutingBusductEntity duct,
            bool isUpstream)
        {
            // Holds the ducts beyond the starting one, nearest first; the starting duct itself is
            // not included.
            var chain = new List<RoutingBusductEntity>();

            RoutingBusductEntity? currentDuct = duct;
            // Seeding with the starting duct stops the walk if the run loops back to where it
            // began.
            var visitedIds = new HashSet<ElementIdValueObject> { duct.Id };
            while (currentDuct != null)
            {
                var component = GetFirstConnectedComponent(currentDuct, isUpstream);
                // Stops at a run end, at any non-busduct neighbour, or at a duct reached a second
                // time in a closed loop of ducts.
                if (component == null) break;

                var nextDuct = GetConnectedDuctFromComponent(component, isUpstream);
                if (nextDuct == null) break;
                if (!visitedIds.Add(nextDuct.Id)) break;

                chain.Add(nextDuct);
                currentDuct = nextDuct;
            }

            return chain;
        }

        /// <summary>
        /// 構造体から繋がるダクトを取得
        /// </summary>
        private RoutingBusductEntity? GetConnectedDuctFromComponent(ConnectorComponentEntityBase component, bool isUpstream)
        {
            // Upstream follows the component's primary connector and downstream its secondary one.
            var connectorEntity = isUpstream
                ? component.PrimaryConnector!
                : component.SecondaryConnector!;
            // The component entity is resolved back to its Revit element; anything that is not a
            // FamilyInstance has no connector manager to follow, so null is returned.
            var element = Doc.GetElement(new ElementId(component.Id!.Value));

            if (element is not FamilyInstance componentFamilyInstance)
                return null;

            // コネクタの取得
            var elemConnector = componentFamilyInstance.MEPModel?.ConnectorManager?.Connectors
                ?.Cast<Connector>()
                .FirstOrDefault(c => c.Id == connectorEntity.Index);

            // The Revit connector is matched by its Id against the entity's Index; no match
            // returns null.
            if (elemConnector == null)
                return null;

            // 接続されている他の FamilyInstance
            var otherElement = elemConnector.AllRefs
                ?.Cast<Connector>()
                .FirstOrDefault(c =>
                    c.Owner.Id != componentFamilyInstance.Id
                    && c.Description != "PB")?.Owner;

            // The neighbour is the owner of the first referenced connector that belongs to another
            // element and whose Description is not "PB"; it must itself be a FamilyInstance.
            if (otherElement is not FamilyInstance otherElementFamilyInstance)
                return null;

            // バスダクトでなければ return
            if (ComponentTypeReader.GetComponentTypeFromFamilyInstance(otherElementFamilyInstance) !=  ComponentType.Busduct)
                return null;

            // Can still yield null when the busduct lacks required parameters or usable
            // connectors.
            return CreateBusductEntity(otherElementFamilyInstance);
        }

        /// <summary>
        /// バスダクトEntityを作成
        /// </summary>
        private static RoutingBusductEntity? CreateBusductEntity(FamilyInstance familyInstance)
        {
            // A missing wiring system, material or rated current returns null, while a missing
            // rated voltage throws.
            var componentModel = ComponentModelReader.GetComponentModelFromFamilyInstance(familyInstance);
            var wiringSystem = WiringSystemReader.GetWiringSystemFromFamilyInstance(familyInstance);
            var material = BusductMaterialReader.GetMaterialFromFamilyInstance(familyInstance);
            var ratedCurrent = RatedCurrentReader.GetRatedCurrentFromFamilyInstance(familyInstance);
            var ratedVoltage = RatedVoltageReader.GetRatedVoltageFromFamilyInstance(familyInstance);
            var name = familyInstance.Symbol.Name;

            if (wiringSystem == null || material == null || ratedCurrent == null)
                return null; // バスダクト専用コンポーネントなので、これらが取れない場合は作成しない

            if (ratedVoltage == null)
                throw new InvalidOperationException("定格電圧パラメータが取得できません。");

            var instanceIdObj = new ElementIdValueObject(familyInstance.Id.Value);

            // コネクタ完全版
            var connectors = familyInstance.MEPModel?.ConnectorManager?.Connectors
                ?.Cast<Connector>()
                .Where(c => c.Description != "PB")
                .ToList() ?? new List<Connector>();
            
            // Connectors described as "PB" are excluded; fewer than two left means the instance
            // cannot supply both ends.
            if (connectors.Count < 2)
                return null;

            // The first primary connector becomes the primary end and the first non-primary one
            // the secondary end; if every connector has the same flag, null is returned.
            var primary = connectors.FirstOrDefault(c => c.GetMEPConnectorInfo().IsPrimary);
            var secondary = connectors.FirstOrDefault(c => !c.GetMEPConnectorInfo().IsPrimary);

            if (primary == null || secondary == null)
                return null;

            // Each end records its origin plus the BasisZ and BasisX of its coordinate system,
            // converted by GeometryConverter.
            var primaryConnector = new ConnectorEntity(
                instanceIdObj,
                primary.Id,
                GeometryConverter.ToPositionValueObject(primary.Origin),
                GeometryConverter.ToDirectionValueObject(primary.CoordinateSystem.BasisZ),
                GeometryConverter.ToDirectionValueObject(primary.CoordinateSystem.BasisX));

            var secondaryConnector = new ConnectorEntity(
                instanceIdObj,
                secondary.Id,
                GeometryConverter.ToPositionValueObject(secondary.Origin),
                GeometryConverter.ToDirectionValueObject(secondary.CoordinateSystem.BasisZ),
                GeometryConverter.ToDirectionValueObject(secondary.CoordinateSystem.BasisX));

            // Length is the straight distance between the two connector origins, scaled by
            // MmPerFt; for example, origins 10 ft apart give 10 × MmPerFt mm.
            var length = primaryConnector.Origin.DistanceTo(secondaryConnector.Origin) * UnitConstants.MmPerFt; // フィート → mm

            // Only the SHV model reads width and height, and it throws when either is missing;
            // every other model becomes an EbdSstRoutingBusductEntity that carries its model
            // value.
            if (componentModel == ComponentModel.SHV)
            {
                var width = BusductDimensionReader.GetWidthMm(familyInstance)
                    ?? throw new InvalidOperationException("バスダクトのタイプパラメータ「幅」が取得できません。");
                var height = BusductDimensionReader.GetHeightMm(familyInstance)
                    ?? throw new InvalidOperationException("バスダクトのタイプパラメータ「高さ」が取得できません。");

                return new ShvRoutingBusductEntity(
                    instanceIdObj,
                    primaryConnector,
                    secondaryConnector,
                    ComponentShapeReader.GetComponentShapeFromFamilyInstance(familyInstance),
                    name,
                    wiringSystem,
                    material,
                    ratedCurrent,
                    length,
                    width,
                    height,
                    ratedVoltage
                );
            }
            else
            {
                // EBD-SST
                return new EbdSstRoutingBusductEntity(
                    instanceIdObj,
                    primaryConnector,
                    secondaryConnector,
                    componentModel,
                    ComponentShapeReader.GetComponentShapeFromFamilyInstance(familyInstance),
                    name,
                    wiringSystem,
                    material,
                    ratedCurrent,
                    length,
                    ratedVoltage
                );
            }
        }

        /// <summary>
        /// 方向変更が不要なコネクタの形状で構成されているかどうか
        /// </summary>
        private static bool IsSameDirectionConnector(ComponentShape shape)
        {
            // Used by GroupDuctsByDirection; every shape here is also accepted by IsPJOrUnit.
            return shape switch
            {
                ComponentShape.PJ or ComponentShape.JOINT or ComponentShape.HZ or ComponentShape.VZ
                    or ComponentShape.HZU or ComponentShape.VZU => true,
                _ => false
            };
        }
    }
}
