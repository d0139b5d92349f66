/*
 * Wraps one native preview container: it creates or adopts a container handle, pushes border,
 * music and drag settings into it, and destroys it once. The constructor either asks the native
 * library to create a container from the JSON text that GetDefaultContent builds, or turns the
 * existing Uuid into a handle. Either way, the handle is written back to the data's WinId and
 * Uuid. For a new container, border setup then runs on a pool thread. A deleted flag, set once by
 * DeleteWidgetContainer, makes GetId report zero afterwards.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.UI.Program.qt
{
    public class ContainerPreview : MediaWidgetBase
    {
        #region DllImport
        [DllImport("apppreviewcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern nint createWidgetContainer(nint defaultContent);

        [DllImport("apppreviewcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int setEmptyContainerText(nint containerId, nint content);

        [DllImport("apppreviewcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int setEmptyContainerPixelSize(nint containerId, int size);

        [DllImport("apppreviewcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int setWidgetContainerZIndex(nint containerId, int zIndex);

        [DllImport("apppreviewcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int setWidgetContainerVisible(nint containerId, bool visible);

        [DllImport("apppreviewcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int startPreviewFromContainer(nint containerId);

        [DllImport("apppreviewcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int destroyWidgetContainer(nint containerId);
        #endregion

        /// <summary>
        /// Shared with callers; DeleteWidgetContainer clears its WinId when it still holds this
        /// container's handle.
        /// </summary>
        public WidgetContainerData _containerData;
        private readonly nint _containerId;
        /// <summary>
        /// 0 while live and 1 once DeleteWidgetContainer has run; it is written with Interlocked
        /// and read with Volatile so other threads see the change.
        /// </summary>
        private int _deleted;

        public ContainerPreview(WidgetContainerData containerData,bool isCreate = false)
        {
            _containerId = CreateWidgetContainer(containerData,isCreate);
            containerData.WinId = _containerId;
            // The handle points at the uuid text. A zero handle, or text that is not a GUID, keeps
            // the current Uuid.
            containerData.Uuid = Guid.TryParse(Marshal.PtrToStringAnsi(_containerId), out var uuid) ? uuid : containerData.Uuid;
            _containerData= containerData;
      
            if (isCreate)
            {
                // The constructor returns before the border settings are applied, and because the
                // task is discarded, an exception thrown in InitContainerPreview reaches no
                // caller.
                _ = Task.Run(() =>
                 {
                     InitContainerPreview(containerData);
                 });
            }
        }

        void InitContainerPreview(WidgetContainerData containerData)
        {
            if (containerData.Border != null && containerData.Border.Style != QBorderType.QBORDER_NONE)
            {
                // Styles up to QBORDER_RESERVED6 use BorderSource as given, or an empty path when
                // it is null. Higher styles resolve a path from the catalog using both the current
                // and the original source.
                var borderPath = containerData.Border.Style <= QBorderType.QBORDER_RESERVED6
                            ? (containerData.Border.BorderSource ?? string.Empty)
                            : Brireria.Core.Program.Models.JsonModel.PatternBorderCatalog.ResolveBorderPath(
                                containerData.Border.BorderSource,
                                containerData.Border.OriginalBorderSource);
                SetWidgetBorderType(containerData.Border.Style, borderPath);
                SetWidgetBorderWidth(containerData.Border.Width);
                // Missing effects give a scroll speed of 0.
                SetWidgetBorderScrollSpeed(containerData.Border.Effects?.Speed ?? 0);
                SetWidgetBorderBackColor(string.IsNullOrEmpty(containerData.Border.BackgroundColor) ? "#00000000" : containerData.Border.BackgroundColor);
                SetWidgetBorderGraColor(string.IsNullOrEmpty(containerData.Border.ForegroundColor) ? "#00000000" : containerData.Border.ForegroundColor);
                // BOTTOM_TO_TOP maps to 0; any other move type, or no effects at all, maps to 1.
                SetWidgetBorderDirection((containerData.Border.Effects?.MoveType == MoveType.BOTTOM_TO_TOP) ? 0 : 1);

                // 设置边框背景音乐
                if (containerData.Border.AudioListData != null )
                {
                    // Music is set only when the list holds at least one track; a null list fails
                    // this test through the null-conditional and is skipped.
                    if (containerData.Border.AudioListData.audioList?.Count > 0)
                    {
                        SetWidgetBackMusic(containerData.Border.AudioListData);
                    }  
                }
            }

            if (containerData.Fold != null)
            {
                // Any fold data turns dragging off for this container.
                SetWidgetDragEnable(false);
            }
        }

        public Layout ContainerLayout => _containerData.Layout;

        public override nint GetId()
        {
            // Once deleted, zero is returned in place of the old handle.
            return Volatile.Read(ref _deleted) != 0 ? nint.Zero : _containerId;
        }

        private nint CreateWidgetContainer(WidgetContainerData containerData,bool isCreate= false)
        {
            nint uuid;
            if (isCreate)
            {
                // The JSON text is needed only for the create call, so it is freed as soon as that
                // call returns.
                nint defaultContent = StringToIntPtr(GetDefaultContent(containerData));
                uuid = createWidgetContainer(defaultContent);
                Marshal.FreeHGlobal(defaultContent);
            }
            else { 
                uuid = StringToIntPtr(containerData.Uuid.ToString());
            }
      
            return uuid;
        }

        protected virtual string GetDefaultContent(WidgetContainerData containerData)
        {
            Dictionary<string, object> content = new Dictionary<string, object>();
            // Layout is sent only when all four text fields are non-empty, but the values sent are
            // the numeric fields converted to integers.
            if (!string.IsNullOrEmpty(containerData.Layout?.x) &&
                !string.IsNullOrEmpty(containerData.Layout?.y) &&
                !string.IsNullOrEmpty(containerData.Layout?.width) &&
                !string.IsNullOrEmpty(containerData.Layout?.height))
            {
                Dictionary<string, object> layout = new Dictionary<string, object>()
                {
                    {
                        "x",
                        ToInt32(containerData.Layout?.xNum)
                    },
                    {
                        "y",
                        ToInt32(containerData.Layout?.yNum)
                    },
                    {
                        "width",
                        ToInt32(containerData.Layout?.widthNum)
                    },
                    {
                        "height",
                        ToInt32(containerData.Layout?.heightNum)
                    }
                };
                content.Add("layout", layout);
            }

            // zIndex
            content.Add(
                "zOrder",
                containerData.ZOrder);
            // 空白提示文本
            double width = containerData.Layout?.screenWidth ?? double.NaN;
            double height = containerData.Layout?.screenHeight ?? double.NaN;
            if (double.IsNaN(width)) 
                width = 100;
            if (double.IsNaN(height))
                height = 100;
            // For example, a 1920 by 1080 screen gives 1080 / 2 / 15 = 36. With no layout, both
            // sides default to 100, giving about 3.33, which the floor raises to 8; the int cast
            // then drops any fraction.
            var pixelSize = Math.Min(width, height) / 2 / 15;
            pixelSize = Math.Max(pixelSize, 8);
            content.Add("emptyContent", Base.Utils.Helper.ResourceDictionaryManager.GetResource("NoMediaContent_Tip2", null));
            content.Add(
                "emptyPixelSize",
                (int)pixelSize);

            return ModelToJson(content);
        }

        public int DeleteWidgetContainer()
        {
            // Only the first call gets 0 back from the exchange and goes on to destroy the
            // container; any later or concurrent call returns 0 without calling native code.
            if (Interlocked.Exchange(ref _deleted, 1) != 0)
            {
                return 0;
            }
            // WinId is cleared only while it still names this container, so data already bound to
            // another container keeps that handle.
            if (_containerData.WinId == _containerId)
            {
                _containerData.WinId = nint.Zero;
            }
            return destroyWidgetContainer(_containerId);
        }

        public int StartPreview()
        {
            return startPreviewFromContainer(_containerId);
        }

        public bool SetWidgetContainerEnable(bool enable)
        {
            // Goes through GetId, so after deletion the native call receives zero; true means the
            // native call returned 0.
            return setWidgetContainerEnable(GetId(), enable) == 0;
        }
    }
}
