using System.IO;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Interface;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>AI 美化页的查询、回原稿与状态广播，基于页记录仓库、内存缓存与素材目录。</summary>
    public sealed class AiBeautifyPageService : IAiBeautifyPageQuery, IAiBeautifyPageCommand, IAiStatusFeed
    {
        private readonly AiBeautifyPageRepository _repo;
        private readonly AiBeautifyPageMemoryCache _cache;
        private readonly AiBeautifyAssetStore _assets;

        public AiBeautifyPageService(AiBeautifyPageRepository repo, AiBeautifyPageMemoryCache cache, AiBeautifyAssetStore assets)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
        }

        public event Action<string?, string?>? BeautifyRowChanged;

        public AiBeautifyPageDto? GetPage(string playListUuid, string pageUuid)
        {
            if (!_cache.TryGet(playListUuid, pageUuid, out var dto))
            {
                PrefetchIntoCache(playListUuid, pageUuid);
                _cache.TryGet(playListUuid, pageUuid, out dto);
            }
            return dto;
        }

        public bool TryPeekCached(string playListUuid, string pageUuid, out AiBeautifyPageDto? dto)
        {
            return _cache.TryGet(playListUuid, pageUuid, out dto);
        }

        public void PrefetchIntoCache(string playListUuid, string pageUuid)
        {
            var row = _repo.Get(playListUuid, pageUuid);
            if (row == null)
            {
                _cache.PutNoRow(playListUuid, pageUuid);
                return;
            }
            _cache.Put(AiBeautifyPageMemoryCache.FromEntity(row));
        }

        public IReadOnlyList<AiBeautifyLayer> LoadSubmitNodesFromLayers(string playListUuid, string pageUuid)
        {
            var path = _assets.LayersJsonPath(playListUuid, pageUuid);
            if (!File.Exists(path))
            {
                return Array.Empty<AiBeautifyLayer>();
            }
            return JsonConvert.DeserializeObject<List<AiBeautifyLayer>>(File.ReadAllText(path)) ?? new List<AiBeautifyLayer>();
        }

        public bool RevertToOriginal(string playListUuid, string pageUuid)
        {
            var row = _repo.Get(playListUuid, pageUuid);
            _repo.Delete(playListUuid, pageUuid);
            _cache.PutNoRow(playListUuid, pageUuid);
            _assets.DeletePageDir(playListUuid, pageUuid);
            // 删行之后再数，页图没有别的页在用时释放
            if (!string.IsNullOrWhiteSpace(row?.PageImageMd5))
            {
                _assets.ReleasePageImageIfOrphan(row.PageImageMd5, _repo.CountByPageImageMd5(row.PageImageMd5));
            }
            NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】RevertToOriginal pl={playListUuid} page={pageUuid} hadRow={row != null}");
            OnBeautifyRowChanged(playListUuid, pageUuid);
            return row != null;
        }

        public void MarkAllByPlayList(string playListUuid)
        {
            if (_repo.MarkAllByPlayList(playListUuid) == 0)
            {
                return;
            }
            _cache.RemovePlayList(playListUuid);
            OnBeautifyRowChanged(playListUuid, null);
        }

        public void OnBeautifyRowChanged(string? playListUuid, string? pageUuid)
        {
            BeautifyRowChanged?.Invoke(playListUuid, pageUuid);
        }

        public void MarkAiPageViewed(string playListUuid, string pageUuid)
        {
            if (_repo.MarkAiNotifyRead(playListUuid, pageUuid) == 0)
            {
                return;
            }
            PrefetchIntoCache(playListUuid, pageUuid);
            OnBeautifyRowChanged(playListUuid, pageUuid);
        }
    }
}
