/*
 * Keeps the currently selected device with its play-control repository, and wraps the
 * PlayListManager singleton to create, query, rename, copy and delete play lists and the pages
 * (SceneData items) inside them. Page edits follow one read-modify-write path: load the play list
 * by UUID through GetPlayListDataByUuid, change its SceneItems, then store the whole list again
 * through UpdatePlayList. Those two calls, ApplyFoldEditMode and AddNewPage take the shared _lock.
 * Because a C# lock is reentrant on the same thread, AddNewPage can call both of them while it
 * already holds the lock. SetDeviceModel has to run before GetSyncPlay does anything, since the
 * play repository stays null until then.
 */
using Config;
using Newtonsoft.Json.Linq;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Program;
using brireria.Core.Device;
using brireria.Core.Device.Control.Play;
using Brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BLL.Program
{
    /// <summary>
    /// 播放列表服务
    /// </summary>
    public class PlayListService : NormalSingleton<PlayListService>
    {
        /// <summary>
        /// Shared monitor for reading and rewriting play lists. It is taken by
        /// GetPlayListDataByUuid, UpdatePlayList, ApplyFoldEditMode and AddNewPage, but not by
        /// every method that edits a list.
        /// </summary>
        private readonly object _lock = new object();
        // 设备播放控制接口
        private IPlayRepository _playRepository;

        /// <summary>
        /// 当前设备模型
        /// </summary>
        public DeviceModel DeviceModel { get; set; }
        /// <summary>
        /// Acts only when the tree node is a device node. Any other node type leaves DeviceModel
        /// and the play repository unchanged and logs nothing.
        /// </summary>
        public void SetDeviceModel(TreeItemModel treeItemModel)
        {
            if (treeItemModel is TreeDeviceItemModel treeDeviceItemModel)
            {
                NLogHelper.LogInfo("PlayListService设置设备：" + treeDeviceItemModel.Name);
                DeviceModel = treeDeviceItemModel.DeviceModel;
                // The play repository is rebuilt from the new device on each call, so later
                // GetSyncPlay calls go to the device selected last.
                DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(DeviceModel);
                _playRepository = deviceControlRepositories.PlayRepository;
            }
        }

        /// <summary>
        /// 设置设备模型
        /// </summary>
        /// <param name="deviceModel">设备模型</param>
        public void SetDeviceModel(DeviceModel deviceModel)
        {
            // Same effect as the tree-node overload but with no type filter: every call replaces
            // the device and its play repository.
            NLogHelper.LogInfo("PlayListService设置设备：" + deviceModel.Sn);
            DeviceModel = deviceModel;
            DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(DeviceModel);
            _playRepository = deviceControlRepositories.PlayRepository;
        }

        /// <summary>
        /// 查询设备同屏
        /// </summary>
        public void GetSyncPlay(Action<ResultData<SyncPlay>> onResult)
        {
            // While no device has been set, _playRepository is null and the call is skipped, so
            // onResult is never invoked.
            _playRepository?.GetSyncPlay(onResult);
        }

        /// <summary>
        /// 跳转到节目
        /// </summary>
        public Action NavigateToProgram { get; set; }

        /// <summary>
        /// 获取播放列表数据
        /// </summary>
        /// <returns></returns>
        public List<PlayListData> GetPlayListDatas()
        {
            // The null-conditional yields null instead of a list when the manager instance is
            // null. CheckProgramNameIsExists treats that null as "no play lists".
            return NormalSingleton<PlayListManager>.Instance?.QueryPlayLists();
        }

        public List<PlayListData> GetPlayListDatasByProgramType(ProgramType programType)
        {
            return NormalSingleton<PlayListManager>.Instance?.QueryPlayListsByProgramType(programType);
        }

        public List<PlayListData> GetPlayListMetaListByProgramType(ProgramType programType)
        {
            // Like the other query wrappers, this yields null when the manager instance is null.
            return NormalSingleton<PlayListManager>.Instance?.QueryPlayListMetaList(programType);
        }

        /// <summary>
        /// 根据播放列表UUID获取播放列表数据
        /// </summary>
        public PlayListData GetPlayListDataByUuid(string uuid)
        {
            // The read runs under _lock so it does not interleave with UpdatePlayList or with the
            // locked page edits.
            lock (_lock)
            {
                return NormalSingleton<PlayListManager>.Instance?.QueryPlayList(uuid);
            }
        }

        /// <summary>
        /// 添加播放列表数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool AddPlayList(PlayListData data)
        {
            // Returns the manager's success flag. CreateDefaultPlayList and CopyPlayList both
            // finish through this call.
            return NormalSingleton<PlayListManager>.Instance.AddPlayList(data);
        }

        /// <summary>
        /// 更新播放列表和节目的相关记录
        /// </summary>
        /// <param name="sn">设备的SN</param>
        /// <param name="programId">节目的UUID</param>
        /// <param name="programType">节目类型</param>
        /// <returns></returns>
        public bool UpdateDeviceRelatedProgram(string sn, string programId, int programType = 0)
        {
            // programType defaults to 0 and is passed to the manager unchanged as an int.
            return NormalSingleton<PlayListManager>.Instance.UpdateDeviceRelatedProgram(sn, programId, programType);
        }

        /// <summary>
        /// 查询设备和节目的相关记录
        /// </summary>
        /// <param name="sn">设备的SN</param>
        /// <returns></returns>
        public DeviceRelatedProgramsEntity? QueryDeviceRelatedProgram(string sn)
        {
            return NormalSingleton<PlayListManager>.Instance.QueryDeviceRelatedProgram(sn);
        }

        /// <summary>
        /// 更新播放列表数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool UpdatePlayList(PlayListData data)
        {
            lock (_lock)
            {
                return NormalSingleton<PlayListManager>.Instance.ModifyPlayList(data);
            }
        }

        /// <summary>
        /// 删除播放列表数据
        /// </summary>
        /// <returns></returns>
        public bool DeletePlayList(string uuid)
        {
            // A null or empty UUID is rejected before it reaches the manager and reports failure.
            if (string.IsNullOrEmpty(uuid))
            {
                return false;
            }
            return NormalSingleton<PlayListManager>.Instance.DeletePlayList(uuid);
        }

  /// <summary>
        /// 创建默认的节目列表
        /// </summary>
        /// <param name="Width">节目宽度</param>
        /// <param name="Height">节目高度</param>
        public bool CreateDefaultPlayList(int Width, int Height, out PlayListData playListData, out Guid pageUuid, bool isJTProgram = false, int foldEditMode = 0)
        {
            NLogHelper.LogInfo("创建节目列表CreateDefaultPlayList");
            // pageUuid is assigned first, so the out value is set on every return. It becomes the
            // Uuid of the single default page.
            pageUuid = Guid.NewGuid();
            // 动态生成节目名称
            string baseName = ResourceDictionaryManager.GetResource("Program_New");
            // Tracks the highest numeric suffix among existing list names of the same program type
            // that start with the resource base name.
            int maxNumber = 0;

            // 获取所有现有节目列表
            List<PlayListData>? existingPlayLists = NormalSingleton<PlayListManager>.Instance?.QueryPlayListsByProgramType(isJTProgram ? ProgramType.JT : ProgramType.Normal);

            if (existingPlayLists != null)
            {
                foreach (var pl in existingPlayLists)
                {
                    if (pl?.Name != null && pl.Name.StartsWith(baseName))
                    {
                        // Only names whose remainder after baseName parses as an integer count. If
                        // baseName were "Prog", then "Prog3" gives 3, while "Prog3a" and "Prog"
                        // itself are skipped, because an empty suffix fails TryParse.
                        if (int.TryParse(pl.Name.Substring(baseName.Length), out int num))
                        {
                            if (num > maxNumber)
                            {
                                maxNumber = num;
                            }
                        }
                    }
                }
            }

            // Picks the next number after the highest. With "Prog2" and "Prog5" present, maxNumber
            // is 5 and the name becomes "Prog6"; with no matching names it is "Prog1". Gaps in the
            // numbering are not reused.
            string playListName = baseName + (maxNumber + 1);
            // JT lists are built as JtPlayListData with a fixed JTProgramId of 1. The numbering
            // above also looked only at lists of the matching program type.
            if (isJTProgram)
            {
                playListData = new JtPlayListData
                {
                    JTProgramId = 1,
                    ProgramType = ProgramType.JT,
                };
            }
            else
            {
                playListData = new PlayListData
                {
                    ProgramType = ProgramType.Normal

                };
            }
            playListData.Name = playListName; // maxNumber + 1
            playListData.Width = Width;
            playListData.Height = Height;
            playListData.Uuid = Guid.NewGuid().ToString();

            // Every new list starts with one page that has RepeatCount 1 and Duration 10000, named
            // from the Program_Page resource plus "1".
            SceneData sceneData = new()
            {
                Name = ResourceDictionaryManager.GetResource("Program_SceneDefaultName"),
                RepeatCount = 1,
                Page = new PageData()
                {
                    Name = ResourceDictionaryManager.GetResource("Program_Page") + "1",
                },
                Duration = 10000,
                Uuid = pageUuid,
            };
            playListData.SceneItems.Add(sceneData);
            // The fold mode is recorded on the list, but the first page is marked NORMAL and gets
            // no fold layout here, unlike pages added later through AddNewPage.
            ApplyFoldDefaultsToNewPlayList(playListData, foldEditMode);
            // Returns the manager's add result. playListData and pageUuid are still output when it
            // is false.
            return AddPlayList(playListData);
        }

        /// <summary>
        /// 新节目默认折叠模式与首个空白页布局。
        /// </summary>
        private static void ApplyFoldDefaultsToNewPlayList(PlayListData playList, int foldEditMode)
        {
            playList.FoldEditMode = foldEditMode;
            if (playList.SceneItems.Count > 0)
            {
                playList.SceneItems[0].Page.Type = "NORMAL";
            }
        }

        /// <summary>
        /// 根据节目折叠模式为新增页面写入初始布局。
        /// </summary>
        private static void ApplyFoldLayoutToNewPage(SceneData scene, PlayListData playListData)
        {
            // Any positive mode counts as folded. The page is typed FOLD and filled with the
            // containers that FoldPageLayoutFactory builds for that mode and the list's width and
            // height, cast to int. A mode of zero or less gives a NORMAL page with no containers
            // added.
            if (playListData.FoldEditMode > 0)
            {
                scene.Page.Type = "FOLD";
                foreach (WidgetContainerData container in FoldPageLayoutFactory.Create(
                             (Brireria.Bll.Program.FoldEditMode)playListData.FoldEditMode,
                             (int)playListData.Width,
                             (int)playListData.Height))
                {
                    scene.Page.WidgetContainers.Add(container);
                }
            }
            else
            {
                scene.Page.Type = "NORMAL";
            }
        }

        /// <summary>
        /// 应用折叠模式到现有播放列表
        /// </summary>
        /// <param name="uuid">播放列表UUID</param>
        /// <param name="foldEditMode">折叠模式</param>
        /// <returns>是否成功</returns>
        public bool ApplyFoldEditMode(string uuid, int foldEditMode)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return false;
            }

            lock (_lock)
            {
                // Query and modify run inside one lock, so the read-modify-write does not
                // interleave with the other locked edits. A missing list returns false.
                PlayListData? playListData = NormalSingleton<PlayListManager>.Instance?.QueryPlayList(uuid);
                if (playListData == null)
                {
                    return false;
                }

                // 同一模式无需操作
                if (playListData.FoldEditMode == foldEditMode)
                {
                    return true;
                }

                // Only the stored mode changes. Existing pages keep their type and containers, and
                // the new mode shapes only pages added afterwards through
                // ApplyFoldLayoutToNewPage.
                playListData.FoldEditMode = foldEditMode;

                return NormalSingleton<PlayListManager>.Instance.ModifyPlayList(playListData);
            }
        }

        /// <summary>
        /// 添加新页面
        /// </summary>
        /// <returns></returns>
        public bool AddNewPage(string pageName, string uuid, ref Guid pageUuid, ref int index)
        {
            lock (_lock)
            {
                // The ref outputs are reset first, so on failure the caller still gets a fresh
                // Guid and an index of 0.
                pageUuid = Guid.NewGuid();
                index = 0;

                PlayListData? playListData = GetPlayListDataByUuid(uuid);
                if (playListData == null)
                {
                    return false;
                }
                // The new page's index and OrderNumber equal the current page count, so a list
                // with 3 pages gets index 3 and the page is appended last.
                index = playListData.SceneItems.Count();
                // The thumbnail file name is the page GUID plus ".jpg", and CommonFolderHelper
                // resolves its path under the play list UUID.
                SceneData sceneData = new()
                {
                    Name = ResourceDictionaryManager.GetResource("Program_SceneDefaultName"),
                    RepeatCount = 1,
                    Page = new PageData()
                    {
                        Name = pageName
                    },
                    Duration = 10000,
                    Uuid = pageUuid,
                    OrderNumber = index,
                    Thumbnail = $"{pageUuid}.jpg",
                    Thumbpath = CommonFolderHelper.GetThumbnailPath($"{pageUuid}.jpg", uuid)

                };
                // The layout is applied before the page is added, so the stored list already
                // contains any fold containers.
                ApplyFoldLayoutToNewPage(sceneData, playListData);
                playListData.SceneItems.Add(sceneData);

                // UpdatePlayList takes _lock again. The reentrant lock lets this nested call go
                // ahead on the thread that already holds it.
                return UpdatePlayList(playListData);
            }

        }

        /// <summary>
        /// 复制页面
        /// </summary>
        /// <param name="oldPageGuid"></param>
        /// <param name="newPageName"></param>
        /// <param name="uuid"></param>
        /// <param name="pageGuid"></param>
        /// <returns></returns>
        public bool CopyPage(Guid oldPageGuid, string newPageName, string uuid, ref Guid pageGuid)
        {
            // pageGuid is set before any check, so it holds a new value even when the copy fails.
            pageGuid = Guid.NewGuid();

            PlayListData? playListData = GetPlayListDataByUuid(uuid);
            if (playListData == null || playListData.SceneItems == null)
            {
                return false;
            }
            SceneData? sceneData = playListData.SceneItems.FirstOrDefault(x => x.Uuid == oldPageGuid);
            if (sceneData == null)
            {
                return false;
            }

            // CopyObject supplies the duplicate page. Container and widget UUIDs are then
            // regenerated so that the copy's identities differ from the source page's.
            SceneData newSceneData = sceneData.CopyObject();
            //遍历组件
            foreach (WidgetContainerData item in newSceneData.Page.WidgetContainers)
            {
                item.Uuid = Guid.NewGuid();
                foreach (WidgetData item1 in item.Contents.Widgets)
                {
                    //组件id重新生成
                    item1.Uuid = Guid.NewGuid();
                }
            }
            newSceneData.Page.Name = newPageName;
            newSceneData.Uuid = pageGuid;
            // The copy is appended at the end of SceneItems. Only the page name, page UUID and
            // container/widget UUIDs are set here; every other field comes from CopyObject.
            playListData.SceneItems.Add(newSceneData);
            return UpdatePlayList(playListData);
        }

        /// <summary>
        /// 删除页面
        /// </summary>
        /// <param name="pageUuid"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public bool DeletePage(Guid pageUuid, string uuid)
        {
            PlayListData? playListData = GetPlayListDataByUuid(uuid);
            if (playListData == null || playListData.SceneItems == null)
            {
                return false;
            }
            var sceneData = playListData.SceneItems.FirstOrDefault(x => x.Uuid == pageUuid);
            if (sceneData == null)
            {
                return false;
            }
            // Removes only the first page with that UUID. The remaining pages keep their existing
            // OrderNumber values.
            playListData.SceneItems.Remove(sceneData);
            return UpdatePlayList(playListData);
        }

        /// <summary>
        /// 获取指定页面
        /// </summary>
        /// <param name="pageUuid"></param>
        /// <param name="uuid"></param>
        /// <param name="sceneData"></param>
        /// <returns></returns>
        private bool GetPage(Guid pageUuid, string uuid, out SceneData? sceneData)
        {
            // sceneData is cleared first, so it is null on every false return.
            sceneData = null;
            PlayListData? playListData = GetPlayListDataByUuid(uuid);
            if (playListData == null || playListData.SceneItems == null)
            {
                return false;
            }
            sceneData = playListData.SceneItems.FirstOrDefault(x => x.Uuid == pageUuid);
            if (sceneData == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 检查页面是否有节目单
        /// </summary>
        /// <param name="pageUuid"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public bool CheckProgramPageIsNull(Guid pageUuid, string uuid)
        {
            // Returns true ("empty") when the list or page cannot be found, or when the page has
            // neither widgets nor widget containers. Only a page holding at least one of them
            // yields false.
            if (GetPage(pageUuid, uuid, out var sceneData))
            {
                if (sceneData != null && sceneData.Page != null)
                {
                    if ((sceneData.Page.Widgets != null && sceneData.Page.Widgets.Count > 0) || (sceneData.Page.WidgetContainers != null && sceneData.Page.WidgetContainers.Count > 0))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 检查节目是否有节目单
        /// </summary>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public bool CheckProgramIsNull(string uuid)
        {

            // A null or empty UUID, a missing list and a list without SceneItems all count as
            // empty.
            if (string.IsNullOrEmpty(uuid))
            {
                return true;
            }
            PlayListData? playListData = GetPlayListDataByUuid(uuid);

            if (playListData == null || playListData.SceneItems == null)
            {
                return true;
            }

            List<PageData> list = playListData.SceneItems.Select(x => x.Page).ToList();
            // The first page with any widget or container ends the scan with false. Null pages are
            // skipped.
            foreach (PageData page in list)
            {
                if (page != null)
                {
                    if ((page.Widgets != null && page.Widgets.Count > 0) || (page.WidgetContainers != null && page.WidgetContainers.Count > 0))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 复制节目
        /// </summary>
        public bool CopyPlayList(ref PlayListData playListData)
        {
            // Mutates the passed object in place. It gets a new list UUID and creation time, then
            // every page, container and widget gets a new UUID before the object is added as a new
            // list.
            playListData.Uuid = Guid.NewGuid().ToString();
            playListData.DesktopCreatetime = DateTime.Now;
            foreach (SceneData scene in playListData.SceneItems)
            {
                scene.Uuid = Guid.NewGuid();
                foreach (WidgetContainerData widgetContainer in scene.Page.WidgetContainers)
                {
                    widgetContainer.Uuid = Guid.NewGuid();
                    foreach (WidgetData widget in widgetContainer.Contents.Widgets)
                    {
                        widget.Uuid = Guid.NewGuid();
                        // Android widgets whose source file exists get a physical copy next to the
                        // original, named after the widget's new UUID with the same extension. For
                        // example, dir/app.ext becomes dir/<new-guid>.ext, and the widget then
                        // points at the copy.
                        if(widget.Type == nameof(MediaTypeEnum.Android) && File.Exists(widget.OriginalDataSource))
                        {
                            string? directoryName = Path.GetDirectoryName(widget.OriginalDataSource)!;
                            string fileExtension = Path.GetExtension(widget.OriginalDataSource);
                            string newFileName = widget.Uuid.ToString() + fileExtension;
                            if(directoryName != null)
                            {
                                string newFilePath = Path.Combine(directoryName, newFileName);
                                // File.Copy without overwrite throws if the target exists, and any
                                // I/O exception leaves CopyPlayList before AddPlayList runs.
                                File.Copy(widget.OriginalDataSource, newFilePath);
                                widget.OriginalDataSource = newFilePath;
                            }
                        }
                    }
                }
            }

            // Storing the list is the last step, after all file copies.
            return AddPlayList(playListData);
        }

        /// <summary>
        /// 查询节目名称是否存在.
        /// <br/>name查询的节目名
        /// </summary>
        public bool CheckProgramNameIsExists(string name)
        {
            // 查询所有节目
            List<PlayListData>? playListDatas = GetPlayListDatas();
            if (playListDatas == null)
            {
                return false;
            }
            // Exact, case-sensitive match across all program types. A null query result counts as
            // "not existing".
            return playListDatas.Any(x => x.Name == name);
        }

        /// <summary>
        /// 查询节目名称是否存在，只查询同类型
        /// <br/>programType 节目类型
        /// <br/>name 查询的节目名
        /// </summary>
        public bool CheckProgramNameIsExists(ProgramType programType, string name)
        {
            // 查询所有节目
            List<PlayListData>? playListDatas = GetPlayListDatasByProgramType(programType);
            if (playListDatas == null)
            {
                return false;
            }
            // Same check limited to one program type, so a name used only by another type is not
            // reported.
            return playListDatas.Any(x => x.Name == name);
        }

        /// <summary>
        /// 检查页面名称是否存在
        /// </summary>
        /// <param name="name">查询的页面名</param>
        public bool CheckPageNameIsExists(string playListUuid, string name)
        {
            if (string.IsNullOrWhiteSpace(playListUuid))
            {
                return false;
            }
            PlayListData? playListData = GetPlayListDataByUuid(playListUuid);
            if (playListData != null)
            {
                // Compares against every page name in the list with exact, case-sensitive
                // matching. A blank list UUID or a missing list returns false.
                List<string> pageNameList = playListData.SceneItems.Select(x => x.Page.Name).ToList();
                return pageNameList.Contains(name);
            }
            return false;
        }
        /// <summary>
        /// 更新页面名称
        /// </summary>
        /// <param name="playListUuid"></param>
        /// <param name="pageUuid"></param>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        public bool UpdatePageName(string playListUuid, Guid? pageUuid, string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(playListUuid))
            {
                return false;
            }
            PlayListData? playListData = GetPlayListDataByUuid(playListUuid);
            if (playListData != null)
            {
                // The page is found by UUID, and the whole list is rewritten to store the new
                // name. A missing list or page returns false.
                SceneData? sceneData = playListData.SceneItems.FirstOrDefault(x => x.Uuid == pageUuid);
                if (sceneData != null)
                {
                    sceneData.Page.Name = newName;
                    return UpdatePlayList(playListData);
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds SceneItems in the order given by pageUuids. Pages that are not listed are
        /// dropped: existing [A,B,C] with pageUuids [C,A] leaves [C,A]. A UUID repeated in
        /// pageUuids adds the same page twice.
        /// </summary>
        public bool RefreshProgramPage(string playListUuid, List<Guid> pageUuids)
        {
            PlayListData? playList = GetPlayListDataByUuid(playListUuid);
            if (playList != null)
            {
                // A snapshot is taken before clearing, so pages can still be looked up after
                // SceneItems is emptied.
                List<SceneData> existedPageList = playList.SceneItems.ToList();
                playList.SceneItems.Clear();
                foreach (Guid pageUuid in pageUuids)
                {
                    SceneData? scene = existedPageList.FirstOrDefault(x => x.Uuid == pageUuid);
                    if (scene != null)
                    {
                        playList.SceneItems.Add(scene);
                    }
                    else
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, $"{playList.Name} 中未找到页面：{pageUuid}");
                        // Any UUID that is not found ends the method with false, and
                        // UpdatePlayList is not reached on this path.
                        return false;
                    }
                }

                return UpdatePlayList(playList);
            }
            NLogHelper.LogInfo(LogModuleType.Program, "未找到节目：" + playListUuid);
            return false;
        }
    }
}
