using System.Collections.Concurrent;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Repository;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>AiBeautifyPage 行的内存缓存：键为（节目, 页），值为 null 表示已知无行。</summary>
    public sealed class AiBeautifyPageMemoryCache
    {
        /// <summary>
        /// A null value means the page is known to have no row. A missing key means it is not
        /// cached.
        /// </summary>
        private readonly ConcurrentDictionary<(string PlayListUuid, string PageUuid), AiBeautifyPageDto?> _pages = new();

        public static AiBeautifyPageDto FromEntity(AiBeautifyPageEntity entity)
        {
            return new AiBeautifyPageDto
            {
                PlayListUuid = entity.PlayListUuid,
                PageUuid = entity.PageUuid,
                TaskId = entity.TaskId,
                BeautifyStatus = entity.BeautifyStatus,
                CanRevertToOriginal = entity.CanRevertToOriginal,
                PageImageMd5 = entity.PageImageMd5,
                AiNotifyState = entity.AiNotifyState,
                CreatedTime = entity.CreatedTime,
            };
        }

        /// <summary>
        /// This overwrites any earlier entry, including a no-row marker.
        /// </summary>
        public void Put(AiBeautifyPageDto dto) => _pages[(dto.PlayListUuid, dto.PageUuid)] = dto;

        /// <summary>记下该页无行。</summary>
        public void PutNoRow(string playListUuid, string pageUuid) => _pages[(playListUuid, pageUuid)] = null;

        /// <summary>移出缓存，下次按未缓存处理。</summary>
        public void Remove(string playListUuid, string pageUuid) => _pages.TryRemove((playListUuid, pageUuid), out _);

        public void RemovePlayList(string playListUuid)
        {
            // The keys are copied before removing. Entries added for this list during the loop
            // stay.
            foreach (var key in _pages.Keys.Where(k => k.Item1 == playListUuid).ToList())
            {
                _pages.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Returns true with a null dto when the page is known to have no row. Returns false when
        /// the page is not cached.
        /// </summary>
        public bool TryGet(string playListUuid, string pageUuid, out AiBeautifyPageDto? dto) => _pages.TryGetValue((playListUuid, pageUuid), out dto);
    }
}
