/*
 * Turns traversed components into PluginJoinerModel objects. Each PJ FamilyInstance gets its
 * connectors, its Z coordinate, the nearest floor below that Z from IFloorService, and the subset
 * of its connectors that reach a family whose name contains "PB". CreatePjModelFromComponents
 * returns fresh models without touching the cache. BuildCacheFromComponents replaces the cache
 * that GetPjCached and GetPjById read, so those two return nothing until a build has run.
 */
using Autodesk.Revit.DB;
using ObteRo.Models.VoltageDropCalculation;
using ObteRo.Services.VoltageDropCalculation.Interfaces;
using ObteRo.Utils;
using System.Collections.Generic;
using System.Linq;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>
    /// プラグインジョインボックス（PJ）情報を提供するサービスクラス
    /// </summary>
    public class PluginJoinerProvider : IPluginJoinerProvider
    {
        private readonly IFloorService _floorService;

        // PJキャッシュ
        private readonly Dictionary<ElementId, PluginJoinerModel> _pjCache;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="floorService">フロアサービス</param>
        public PluginJoinerProvider(IFloorService floorService)
        {
            _floorService = floorService;
            _pjCache = new Dictionary<ElementId, PluginJoinerModel>();
        }

        /// <summary>
        /// コンポーネントリストからPJモデルを作成する
        /// </summary>
        /// <param name="components">コンポーネントリスト</param>
        /// <returns>PJモデルリスト</returns>
        public List<PluginJoinerModel> CreatePjModelFromComponents(List<ComponentModel> components)
        {
            var pjModels = new List<PluginJoinerModel>();

            // Components flagged IsPJ whose Element is not a FamilyInstance are dropped rather
            // than failing the cast.
            pjModels.AddRange(from component in components
                              where component.IsPJ && component.Element is FamilyInstance
                              select CreatePjModel((FamilyInstance)component.Element));

            return pjModels;
        }

        /// <summary>
        /// コンポーネントリストからPJキャッシュを構築する
        /// </summary>
        public void BuildCacheFromComponents(IEnumerable<ComponentModel> components)
        {
            // Clearing first makes each build a full replacement, so a PJ absent from the new
            // components is no longer returned by GetPjById.
            _pjCache.Clear();
            foreach (var comp in components.Where(c => c.IsPJ))
            {
                if (comp.Element is FamilyInstance fi)
                {
                    var pj = CreatePjModel(fi);
                    // The cache is keyed by ElementId, so a PJ that appears twice in the
                    // components keeps the model built last.
                    _pjCache[pj.ElementId] = pj;
                }
            }
        }

        /// <summary>
        /// PJキャッシュを取得する
        /// </summary>
        public List<PluginJoinerModel> GetPjCached()
        {
            var values = _pjCache.Values;
            var list = new List<PluginJoinerModel>(values.Count);
            // SetCount gives the list its final length up front so the span loop fills it in
            // place; later cache rebuilds do not change a list already returned.
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(list, values.Count);
            var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list);
            int i = 0;
            foreach (var v in values)
                span[i++] = v;
            return list;
        }

        public PluginJoinerModel? GetPjById(ElementId id)
        {
            return _pjCache.TryGetValue(id, out var pj) ? pj : null;
        }

        /// <summary>
        /// PJインスタンスからモデルを作成する
        /// </summary>
        /// <param name="pjInstance">PJインスタンス</param>
        /// <returns>PJモデル</returns>
        private PluginJoinerModel CreatePjModel(FamilyInstance pjInstance)
        {
            var connectorSet = GetConnectors(pjInstance);

            double zCoordinate = RevitUtilities.GetZCoordinate(pjInstance);
            // When no floor lies below the PJ, a FloorModel is made at the PJ's own Z, so Floor is
            // never null on models built here.
            var floor = _floorService.FindNearestFloorBelow(zCoordinate)
                        ?? new FloorModel { FloorName = "未定義", Elevation = zCoordinate };
            var connectedPbConnectors = GetConnectedPbConnectors(connectorSet);

            return new PluginJoinerModel(pjInstance, connectorSet, connectedPbConnectors, zCoordinate, floor);
        }

        private ConnectorSet GetConnectors(FamilyInstance instance) =>
            instance.MEPModel?.ConnectorManager?.Connectors ?? new ConnectorSet();

        private bool IsPbFamily(FamilyInstance instance) =>
            instance.Symbol.FamilyName.Contains("PB");

        private List<Connector> GetConnectedPbConnectors(ConnectorSet connectorSet)
        {
            var pbConnectors = new List<Connector>();
            // A connector qualifies when any connector it references is owned by a PB family
            // instance; it is listed once however many PB refs it has.
            pbConnectors.AddRange(from conn in connectorSet.Cast<Connector>()
                                  where conn.AllRefs.Cast<Connector>().Any(refConn =>
                                      refConn.Owner is FamilyInstance pbInstance && IsPbFamily(pbInstance))
                                  select conn);
            return pbConnectors;
        }
    }
}
