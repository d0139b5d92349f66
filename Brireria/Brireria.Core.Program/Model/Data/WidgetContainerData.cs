/*
 * Models one block on a page: ids, layout, border and a Contents object whose widget list plays in
 * order. Layout, Border and Contents start as new instances, so callers can read them on a new
 * block without null checks. Fold and WCtype stay null until set. WinId is not written to JSON and
 * exists only while the preview runs.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.JsonModel;
using System;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 区块（组件组）：Contents 里的组件依次播放
    /// </summary>
    public class WidgetContainerData : ViewModelBase
    {
        /// <summary>
        /// Backing field for the block uuid.
        /// </summary>
        private Guid _uuid;
        /// <summary>
        /// 区块uuid
        /// </summary>
        [JsonProperty("uuid")]
        public Guid Uuid { get => _uuid; set => SetProperty(ref _uuid, value); }

        /// <summary>
        /// Starts with an empty widget list, so Contents.Widgets is never null on a new block.
        /// </summary>
        private Contents _contents = new Contents();
        /// <summary>
        /// 区块内容
        /// </summary>
        [JsonProperty("contents")]
        public Contents Contents { get => _contents; set => SetProperty(ref _contents, value); }

        /// <summary>
        /// 区块id（发布时编号）
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Position and size of the block, created empty.
        /// </summary>
        [JsonProperty("layout")]
        public Layout Layout { get; set; } = new Layout();

        [JsonProperty("border")]
        public Border Border { get; set; } = new Border();

        /// <summary>
        /// Stacking order among the blocks.
        /// </summary>
        [JsonProperty("zOrder")]
        public int ZOrder { get; set; }

        /// <summary>
        /// Defaults to true, so a block read from JSON without enable stays enabled.
        /// </summary>
        [JsonProperty("enable")]
        public bool Enable { get; set; } = true;

        /// <summary>
        /// Pick policy text, stored as-is.
        /// </summary>
        [JsonProperty("pickPolicy")]
        public string PickPolicy { get; set; }

        /// <summary>
        /// 1：父容器（组装用），0：由组件转出的子容器
        /// </summary>
        [JsonProperty("pcType")]
        public int PCType { get; set; }

        /// <summary>
        /// 背景音乐组文件名
        /// </summary>
        [JsonProperty("audioGroup")]
        public string AudioGroup { get; set; }

        /// <summary>
        /// 区块类型
        /// </summary>
        [JsonProperty("wcType")]
        public string WCtype { get; set; }

        /// <summary>
        /// AI 美化的保护遮罩区域（LayoutTools）：不能拖动换素材
        /// </summary>
        public bool IsProtected() => WCtype == "LayoutTools";

        /// <summary>
        /// 长屏折叠
        /// </summary>
        [JsonProperty("fold")]
        public FoldModel Fold { get; set; }

        /// <summary>
        /// 预览渲染器里该区块的句柄，只在本地使用
        /// </summary>
        [JsonIgnore]
        public nint WinId { get; set; }
    }

    /// <summary>
    /// 区块内容：组件列表
    /// </summary>
    public class Contents : ViewModelBase
    {
        /// <summary>
        /// Starts empty. Adding or removing widgets raises collection events, which are separate
        /// from the SetProperty change raised when the whole collection is replaced.
        /// </summary>
        private ObservableCollection<WidgetData> _widgets = new ObservableCollection<WidgetData>();
        /// <summary>
        /// 组件
        /// </summary>
        [JsonProperty("widgets")]
        public ObservableCollection<WidgetData> Widgets { get => _widgets; set => SetProperty(ref _widgets, value); }
    }
}
