/*
 * Keeps one shared registry of container previews and widget previews, each keyed by uuid in its
 * own ConcurrentDictionary. Add/Get/Remove only touch the registry, while the Dispose methods
 * first take the entry out and then call its native delete. DisposeAll increments a generation
 * counter before tearing everything down, so work that captured an older value fails
 * CanApplySelection afterwards. Widgets are deleted before containers, and both dictionaries are
 * emptied last. Lookup by preview id compares previewId with the ANSI string that each entry's
 * GetId pointer refers to.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Brireria.Base.Log;

namespace Brireria.UI.Program.qt
{
    public class PreviewManager
    {
        /// <summary>
        /// The constructor is private, so Instance is the only way to create the object.
        /// </summary>
        private PreviewManager() { }

        public static PreviewManager Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists.
                // The inner check stops two threads that both passed the outer check from each
                // creating an instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new PreviewManager();
                        }
                    }
                }
                return instance;
            }
        }

        // 任何销毁全部窗口的操作都递增该值；
        // 之后到达的旧画面/slot 任务在应用前会把这个值捕获下来重新校验。
        private long _generation;

        /// <summary>
        /// Interlocked.Read makes the 64-bit read atomic even on platforms where a plain long read
        /// is not.
        /// </summary>
        public long Generation => Interlocked.Read(ref _generation);

        /// <summary>
        /// Returns true only when the caller's captured generation still matches and at least one
        /// container is registered. When a containerId is given, that container must also exist
        /// with a nonzero id. Example: a task captured 3, DisposeAll then raised the value to 4, so
        /// the task gets false.
        /// </summary>
        public bool CanApplySelection(long generation, string containerId)
        {
            if (generation != Generation || _containerPreviewDic.IsEmpty)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(containerId))
            {
                // A missing container and a zero id both collapse to IntPtr.Zero, so one
                // comparison rejects both.
                return (GetContainerPreview(containerId)?.GetId() ?? IntPtr.Zero) != IntPtr.Zero;
            }

            return true;
        }

        private readonly ConcurrentDictionary<string, ContainerPreview> _containerPreviewDic =
            new ConcurrentDictionary<string, ContainerPreview>();

        // UUID → WidgetPreview 字典
        private readonly ConcurrentDictionary<string, WidgetPreviewBase> _widgetPreviewDic =
            new ConcurrentDictionary<string, WidgetPreviewBase>();

        /// <summary>
        /// TryAdd never replaces an existing entry; a duplicate uuid keeps the old preview and logs
        /// false.
        /// </summary>
        public void AddContainerPreview(string uuid, ContainerPreview containerPreview)
        {
            var result = _containerPreviewDic.TryAdd(uuid, containerPreview);
            NLogHelper.LogInfo(LogModuleType.Player, "AddContainerPreview " + uuid + " " + result);
        }

        /// <summary>
        /// The null check is needed because ConcurrentDictionary.TryGetValue throws on a null key.
        /// </summary>
        public ContainerPreview GetContainerPreview(string uuid)
        {
            if (uuid == null)
            {
                return null;
            }

            if (!_containerPreviewDic.TryGetValue(uuid, out var containerPreview))
            {
                return null;
            }

            return containerPreview;
        }

        /// <summary>
        /// Only unregisters the container and hands it back; the native container is not deleted
        /// here, so that stays with the caller.
        /// </summary>
        public ContainerPreview RemoveContainerPreview(string uuid)
        {
            NLogHelper.LogInfo(LogModuleType.Player, "RemoveContainerPreview " + uuid);

            // 获取目标 widget 容器
            var containerPreview = GetContainerPreview(uuid);
            if (containerPreview == null)
            {
                NLogHelper.LogInfo(LogModuleType.Player, "Widget preview not found for UUID: " + uuid);
                return null;
            }

            // 从 dictionary 中移除
            if (!_containerPreviewDic.TryRemove(uuid, out _))
            {
                // This is reached if another thread removed the key between the lookup and
                // TryRemove; the instance found earlier is still returned.
                NLogHelper.LogInfo(LogModuleType.Player, "Failed to remove widget preview from dictionary for UUID: " + uuid);
            }

            return containerPreview;
        }

        //预览的sdk的插入
        public void AddWidgetPreview(string uuid, WidgetPreviewBase widgetPreview)
        {
            // Guards TryAdd, which would throw on a null key.
            if (uuid == null)
            {
                NLogHelper.LogInfo(LogModuleType.Player, "AddWidgetPreview uuid is null");
                return;
            }
            var result = _widgetPreviewDic.TryAdd(uuid, widgetPreview);
            NLogHelper.LogInfo(LogModuleType.Player, $"AddWidgetPreview uuId:uuid:{uuid}, pid:{System.Runtime.InteropServices.Marshal.PtrToStringAnsi(widgetPreview.GetId())} {result}");
        }


        public WidgetPreviewBase GetWidgetPreview(string uuid)
        {
            if (uuid == null)
            {
                return null;
            }
            if (!_widgetPreviewDic.TryGetValue(uuid, out var widgetPreview))
            {
                return null; // 如果没有缓存，返回 null
            }

            return widgetPreview;
        }

        public WidgetPreviewBase RemoveWidgetPreview(string uuid)
        {
            if (uuid == null)
            {
                NLogHelper.LogInfo(LogModuleType.Player, "RemoveWidgetPreview uuid is null");
                return null;
            }

            // 获取目标 widget 容器
            var widgetPreview = GetWidgetPreview(uuid);
            // Looked up before removal, so the instance can be returned and its id logged even if
            // TryRemove then fails.
            if (widgetPreview == null)
            {
                NLogHelper.LogInfo(LogModuleType.Player, "Widget preview not found for UUID: " + uuid);
                return null;
            }

            // 从 dictionary 中移除
            if (!_widgetPreviewDic.TryRemove(uuid, out _))
            {
                NLogHelper.LogInfo(LogModuleType.Player, "UUID " + uuid + " not found in dictionary, skip removal.");
            }
            else
            {
                NLogHelper.LogInfo(LogModuleType.Player,
                    $"RemoveWidgetPreview uuid:{uuid}, pid:{System.Runtime.InteropServices.Marshal.PtrToStringAnsi(widgetPreview.GetId())} successful ");
            }

            return widgetPreview;
        }

        /// <summary>
        /// 清除全部窗口的操作
        /// </summary>
        protected void Clear()
        {
            // Empties both registries without deleting any native widget or container.
            _containerPreviewDic.Clear();
            _widgetPreviewDic.Clear();
        }

        /// <summary>
        /// 释放全部
        /// </summary>
        public void DisposeAll()
        {
            //递增generation，后续从numberEx进来的画面，全部拦截
            Interlocked.Increment(ref _generation);

            // The generation is raised before any deletion, so tasks that check it mid-teardown
            // are already rejected.
            NLogHelper.LogInfo(LogModuleType.Player, "DisposeAll");

            // 先销毁所有 widget
            foreach (var _ in _widgetPreviewDic)
            {
                // Each delete is wrapped separately, so one failure is logged and the remaining
                // entries are still deleted.
                try
                {
                    _.Value.DeleteWidget();
                }
                catch (Exception ex)
                {
                    NLogHelper.LogInfo(LogModuleType.Player, "Error deleting widget " + _.Key + " error: " + ex.Message);
                }
            }

            // 再销毁所有 container
            foreach (var _ in _containerPreviewDic)
            {
                try
                {
                    _.Value.DeleteWidgetContainer();
                }
                catch (Exception ex)
                {
                    NLogHelper.LogInfo(LogModuleType.Player, "Error deleting widget container " + _.Key + " error: " + ex.Message);
                }
            }


            // The dictionaries are cleared only after every registered entry has had its delete
            // attempted.
            Clear(); // 清空字典
        }

        /// <summary>
        /// Returns true only when the uuid was registered; the native container is deleted only in
        /// that case.
        /// </summary>
        public bool DisposeWidgetContainerPreview(string uuid)
        {
            if (uuid == null)
            {
                NLogHelper.LogInfo(LogModuleType.Player, "DisposeWidgetContainerPreview uuid is null");
                return false;
            }

            var container = RemoveContainerPreview(uuid);
            string str = "null";
            if (container != null)
            {
                // The id string is read before DeleteWidgetContainer runs, so the log shows the
                // pointer's contents from before deletion.
                str = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(container.GetId());
            }
            container?.DeleteWidgetContainer();
            NLogHelper.LogInfo(LogModuleType.Player, $"DisposeWidgetContainerPreview uuid:{uuid}, pid:{str} successful");

            return container != null;
        }

        public bool DisposeWidgetPreview(string uuid, string containerId = "")
        {
            if (uuid == null)
            {
                NLogHelper.LogInfo(LogModuleType.Player, "DisposeWidgetPreview uuid is null");
                return false;
            }
            // A registered widget is unregistered, deleted and reported as true.
            var widget = RemoveWidgetPreview(uuid);
            if (widget != null)
            {
                string ptr = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(widget.GetId());
                widget.DeleteWidget();
                NLogHelper.LogInfo(LogModuleType.Player, $"DisposeWidgetPreview uuid:{uuid}, pid:{ptr} successful");
                return true;
            }

            NLogHelper.LogInfo(LogModuleType.Player, $"DisposeWidgetPreview uuid:{uuid}, containerId:{containerId} successful");
            // An unregistered uuid falls back to the static RemoveWidgetById, with a null
            // containerId passed as an empty string.
            return WidgetPreviewBase.RemoveWidgetById(uuid, containerId ?? "");
        }


        public MediaWidgetBase GetWidgetPreviewById(string previewId)
        {
            MediaWidgetBase widget = null;
            try
            {
                // Containers are searched first, and the first entry whose GetId string equals
                // previewId wins.
                widget = _containerPreviewDic.FirstOrDefault(item => previewId == System.Runtime.InteropServices.Marshal.PtrToStringAnsi(item.Value.GetId())).Value;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            // Widgets are searched only when no container matched; null comes back if neither
            // holds the id.
            if (widget == null)
                widget = _widgetPreviewDic.FirstOrDefault(item => previewId == System.Runtime.InteropServices.Marshal.PtrToStringAnsi(item.Value.GetId())).Value;

            return widget;
        }


        private static PreviewManager instance = null;
        private static readonly object syncRoot = new object();
    }
}
