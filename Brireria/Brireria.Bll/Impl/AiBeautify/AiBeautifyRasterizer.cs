using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>发布、导出与预览前的美化光栅化：节目里美化已完成（Ready）的页换成一张整页图片（页图），
    /// 页图取自素材目录（按 MD5），没有时经截图委托截取并存入。其余页与节目的其它字段原样保留。</summary>
    public class AiBeautifyRasterizer
    {
        private readonly Func<string, string, AiBeautifyPageDto?> _getPage;
        private readonly Func<string, string, string, bool> _upsertPageImage;
        private readonly Func<string, string> _resolvePageImagePath;
        private readonly Func<string, string, CancellationToken, string>? _capturePngPath;

        /// <summary>页记录取自程序数据库，页图存入 AI 美化素材目录。</summary>
        /// <param name="capturePngPath">（节目, 页, 取消）→ 截出的 PNG 路径；为 null 时没有页图的页保持原样。</param>
        public AiBeautifyRasterizer(Func<string, string, CancellationToken, string>? capturePngPath = null)
        {
            var repo = new AiBeautifyPageRepository();
            var assets = new AiBeautifyAssetStore();
            _getPage = (playListUuid, pageUuid) =>
                repo.Get(playListUuid, pageUuid) is { } row ? AiBeautifyPageMemoryCache.FromEntity(row) : null;
            _upsertPageImage = (playListUuid, pageUuid, pngPath) =>
            {
                var row = repo.Get(playListUuid, pageUuid);
                if (row == null)
                {
                    return false;
                }
                row.PageImageMd5 = assets.WritePageImageFromFile(pngPath);
                return repo.Upsert(row);
            };
            _resolvePageImagePath = assets.PageImagePath;
            _capturePngPath = capturePngPath;
        }

        /// <param name="getPage">（节目, 页）→ 页记录。</param>
        /// <param name="upsertPageImage">（节目, 页, PNG 路径）→ 存入页图并记到页记录。</param>
        /// <param name="resolvePageImagePath">页图 MD5 → 文件路径。</param>
        /// <param name="capturePngPath">（节目, 页, 取消）→ 截出的 PNG 路径。</param>
        public AiBeautifyRasterizer(
            Func<string, string, AiBeautifyPageDto?> getPage,
            Func<string, string, string, bool> upsertPageImage,
            Func<string, string> resolvePageImagePath,
            Func<string, string, CancellationToken, string>? capturePngPath = null)
        {
            _getPage = getPage ?? throw new ArgumentNullException(nameof(getPage));
            _upsertPageImage = upsertPageImage ?? throw new ArgumentNullException(nameof(upsertPageImage));
            _resolvePageImagePath = resolvePageImagePath ?? throw new ArgumentNullException(nameof(resolvePageImagePath));
            _capturePngPath = capturePngPath;
        }

        /// <summary>光栅化一个节目（PlayListData 的 JSON），没有可换的页时原样返回。</summary>
        public string RasterizePlayListJson(string playListJson, CancellationToken cancellationToken)
        {
            var playList = JObject.Parse(playListJson);
            var playListUuid = playList.Value<string>("uuid");
            if (string.IsNullOrWhiteSpace(playListUuid) || playList["sceneItems"] is not JArray scenes)
            {
                return playListJson;
            }
            var changed = false;
            foreach (var scene in scenes.OfType<JObject>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var pageUuid = scene.Value<string>("uuid");
                var dto = string.IsNullOrWhiteSpace(pageUuid) ? null : _getPage(playListUuid, pageUuid);
                if (dto?.BeautifyStatus != BeautifyStatus.Ready)
                {
                    continue;
                }
                var pngPath = ResolvePageImage(dto, cancellationToken);
                if (pngPath == null)
                {
                    NLogHelper.LogWarn(LogModuleType.AiBeautify, $"【AiBeautify】Rasterize no page image, keep original pl={playListUuid} page={pageUuid}");
                    continue;
                }
                ReplaceWithPicture(scene, pngPath);
                changed = true;
            }
            return changed ? playList.ToString(Formatting.None) : playListJson;
        }

        /// <summary>光栅化排期里的节目（节目从库里取）：排期 JSON 原样返回，另返回有页被换成页图的节目，
        /// 发布时按 Uuid 代替库里的同一节目。</summary>
        public (string ScheduleJson, List<PlayListData> PlayLists) RasterizeScheduleWithOverrides(string scheduleJson, string deviceSn, CancellationToken cancellationToken)
        {
            var schedule = JsonConvert.DeserializeObject<ScheduleData>(scheduleJson);
            var playLists = new List<PlayListData>();
            var playListManager = new PlayListManager();
            foreach (var uuid in schedule?.RelationList.Select(r => r.PlaylistUuid).Distinct() ?? Enumerable.Empty<string>())
            {
                var stored = playListManager.QueryPlayList(uuid);
                if (stored == null)
                {
                    continue;
                }
                var json = JsonConvert.SerializeObject(stored);
                var rasterized = RasterizePlayListJson(json, cancellationToken);
                if (!ReferenceEquals(rasterized, json))
                {
                    playLists.Add(JsonConvert.DeserializeObject<PlayListData>(rasterized)!);
                }
            }
            NLogHelper.LogInfo(LogModuleType.AiBeautify, $"【AiBeautify】Rasterize schedule={schedule?.Uuid} sn={deviceSn} overrides={playLists.Count}");
            return (scheduleJson, playLists);
        }

        /// <summary>已存的页图；没有（或文件已不在）时截图存入后再取。</summary>
        private string? ResolvePageImage(AiBeautifyPageDto dto, CancellationToken cancellationToken)
        {
            var md5 = dto.PageImageMd5;
            if (string.IsNullOrWhiteSpace(md5) || !File.Exists(_resolvePageImagePath(md5)))
            {
                if (!CapturePageImage(dto.PlayListUuid, dto.PageUuid, cancellationToken))
                {
                    return null;
                }
                md5 = _getPage(dto.PlayListUuid, dto.PageUuid)?.PageImageMd5;
            }
            return string.IsNullOrWhiteSpace(md5) ? null : _resolvePageImagePath(md5);
        }

        /// <summary>经截图委托截下该页，存为它的页图（HTML 编辑器写回时也走这里）；没有截图委托或页记录时为 false。</summary>
        public bool CapturePageImage(string playListUuid, string pageUuid, CancellationToken cancellationToken) =>
            _capturePngPath != null && _upsertPageImage(playListUuid, pageUuid, _capturePngPath(playListUuid, pageUuid, cancellationToken));

        /// <summary>页内容换成一张铺满画布的图片，页按图片模式计时。</summary>
        private static void ReplaceWithPicture(JObject scene, string pngPath)
        {
            if (scene["page"] is not JObject page)
            {
                page = new JObject();
                scene["page"] = page;
            }
            page["widgets"] = new JArray(new JObject
            {
                ["uuid"] = Guid.NewGuid(),
                ["name"] = Path.GetFileName(pngPath),
                ["type"] = "PICTURE",
                ["duration"] = scene.Value<long?>("duration") ?? scene.Value<long?>("calculatedDuration"),
                ["repeatCount"] = 1,
                ["originalDataSource"] = pngPath,
                // 页图文件名即内容 MD5 加扩展名，与其它媒体的 dataSource 同形，协议与导出按它收录媒体
                ["dataSource"] = Path.GetFileName(pngPath),
                ["fileSize"] = new FileInfo(pngPath).Length,
                ["layout"] = new JObject { ["x"] = "0%", ["y"] = "0%", ["width"] = "100%", ["height"] = "100%" },
            });
            page["widgetContainers"] = new JArray();
            scene["isAiBeautifyPictureMode"] = true;
        }
    }
}
