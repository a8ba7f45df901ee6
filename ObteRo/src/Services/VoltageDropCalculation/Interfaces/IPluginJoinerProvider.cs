using System.Collections.Generic;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation.Interfaces
{
    /// PluginJoinerProvider のインターフェース
    public interface IPluginJoinerProvider
    {
        /// 指定コンポーネント群からPluginJoinerModelを構築する。
        List<PluginJoinerModel> CreatePjModelFromComponents(List<ComponentModel> components);
        /// 指定コンポーネント群から対応表を構築し、キャッシュに保存する
        void BuildCacheFromComponents(IEnumerable<ComponentModel> components);

        /// キャッシュされた対応表を返す。
        List<PluginJoinerModel> GetPjCached();
    }
}
