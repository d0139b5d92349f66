using Brireria.Core.AiBeautify.Model;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>AI 美化页记录查询（经内存缓存）。</summary>
    public interface IAiBeautifyPageQuery
    {
        /// <summary>取页记录，无行为 null。</summary>
        AiBeautifyPageDto? GetPage(string playListUuid, string pageUuid);

        /// <summary>只看缓存：已缓存返回 true（dto 为 null 表示无行）。</summary>
        bool TryPeekCached(string playListUuid, string pageUuid, out AiBeautifyPageDto? dto);

        /// <summary>从数据库读入缓存。</summary>
        void PrefetchIntoCache(string playListUuid, string pageUuid);

        /// <summary>重新美化：读本地结果的图层作提交节点，无结果为空表。</summary>
        IReadOnlyList<AiBeautifyLayer> LoadSubmitNodesFromLayers(string playListUuid, string pageUuid);
    }
}
