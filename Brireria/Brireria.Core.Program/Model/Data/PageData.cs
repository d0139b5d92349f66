/*
 * Describes one page of a program: its identity, name, enter and exit animations, border,
 * thumbnail path, a type string, and its widgets and widget containers, each mapped to a
 * Newtonsoft name. The default constructor gives every reference member a non-null empty value.
 * The copy constructor assigns the source's members one by one and creates no new collection or
 * animation object. Only some setters notify through SetProperty. IsExistsBlankPage reports
 * whether the page has no containers or any container without widgets.
 */
using Newtonsoft.Json;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.JsonModel;
using System;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Model.Data
{
    public class PageData : ViewModelBase
    {

        /// <summary>
        /// A page built here has an empty container list, so IsExistsBlankPage reports true until
        /// containers are added.
        /// </summary>
        public PageData()
        {
            _name = "";
            _thumbpath = "";
            _widgets = new ObservableCollection<WidgetData>();
            _widgetContainers = new ObservableCollection<WidgetContainerData>();
            _inAnimation = new Models.JsonModel.InAnimation();
            _outAnimation = new Models.JsonModel.OutAnimation();
            _border = new Models.JsonModel.Border();
        }
        /// <summary>
        /// Field initializers, such as the "NORMAL" type, run before this body. The copy then holds
        /// whatever the source's properties return: the same collection and animation objects, not
        /// duplicates of them.
        /// </summary>
        public PageData(PageData model)
        {
            Id = model.Id;
            Uuid = model.Uuid;
            Name = model.Name;
            InAnimation = model.InAnimation;
            OutAnimation = model.OutAnimation;
            // Reading model.Border creates and stores a Border on the source if it had none, so
            // the copy never receives null and both pages hold the same Border object.
            Border = model.Border;
            Thumbpath = model.Thumbpath;
            Type = model.Type;
            Widgets = model.Widgets;
            WidgetContainers = model.WidgetContainers;
        }

        [JsonIgnore]
        private string tempName = "";

        private int _id;
        /// <summary>
        /// 页面id
        /// </summary>
        [JsonProperty("id")]
        public int Id
        {
            // Id and Uuid write their fields directly and raise no change notification;
            // OutAnimation and Border do the same.
            set
            { _id = value; }
            get { return this._id; }

        }
        private Guid _uuid;
        /// <summary>
        /// 页面uuid
        /// </summary>
        [JsonProperty("uuid")]
        public Guid Uuid
        {
            set
            { _uuid = value; }
            get { return this._uuid; }
        }

        private string _name;
        /// <summary>
        /// 页面名称
        /// </summary>
        [JsonProperty("name")]
        public string Name
        {
            set
            { SetProperty(ref _name, value); }
            get { return this._name; }
        }

        private InAnimation _inAnimation;
        /// <summary>
        /// 入场动画
        /// </summary>
        [JsonProperty("inAnimation")]
        public InAnimation InAnimation
        {
            set
            {
                SetProperty(ref _inAnimation, value);
            }
            get { return this._inAnimation; }
        }

        private OutAnimation _outAnimation;
        /// <summary>
        /// 出场动画
        /// </summary>
        [JsonProperty("outAnimation")]
        public OutAnimation OutAnimation
        {
            get { return this._outAnimation; }
            set { this._outAnimation = value; }
        }

        private Border _border;
        /// <summary>
        /// 边框
        /// </summary>
        [JsonProperty("border")]
        public Border Border
        {
            // Creates and keeps a Border when the field is null, for example after JSON supplied
            // null or null was assigned, so readers never receive null.
            get { return this._border ?? (this._border = new Border()); }
            set { this._border = value; }
        }

        private string _thumbpath;
        /// <summary>
        /// 缩略图路徑
        /// </summary>
        [JsonProperty("thumbpath")]
        public string Thumbpath
        {
            set { SetProperty(ref _thumbpath, value); }
            get { return this._thumbpath; }
        }

        private string _type = "NORMAL";
        /// <summary>
        /// 页面类型
        /// REMOTE_UPGRADE 远程升级
        /// FOLD_PAGE 文件夹页面
        /// LOSTED_PAGE 丢失页面
        /// NORMAL 普通页面
        /// </summary>
        [JsonProperty("type")]
        public string Type
        {
            get { return this._type; }
            // Every assignment, including one made by JSON deserialization or the copy
            // constructor, passes through FoldPageType.Normalize first. The initial "NORMAL"
            // remains only if nothing is ever assigned.
            set { SetProperty(ref _type, FoldPageType.Normalize(value)); }
        }

        private ObservableCollection<WidgetData> _widgets;
        /// <summary>
        /// 小部件
        /// </summary>
        /// <returns></returns>
        [JsonProperty("widgets")]
        public ObservableCollection<WidgetData> Widgets
        {
            set
            { SetProperty(ref _widgets, value); }
            get { return this._widgets; }
        }

        private ObservableCollection<WidgetContainerData> _widgetContainers;
        /// <summary>
        /// 区块列表
        /// </summary>
        [JsonProperty("widgetContainers")]
        public ObservableCollection<WidgetContainerData> WidgetContainers
        {
            set
            { SetProperty(ref _widgetContainers, value); }
            get { return this._widgetContainers; }
        }
        [JsonIgnore]
        public bool IsExistsBlankPage
        {
            get
            {
                return GetIsExistsBlankPage(this);
            }
        }
        /// <summary>
        /// Returns true for a page with no containers, or as soon as any container has null
        /// Contents or an empty widget list. For example, containers holding 2 and 0 widgets give
        /// true, while 2 and 1 give false. Widgets placed directly on the page are not considered.
        /// </summary>
        private static bool GetIsExistsBlankPage(PageData model)
        {
            if(model.WidgetContainers.Count==0)
            {
                return true;
            }
            foreach (var item in model.WidgetContainers)
            {
                if (item.Contents == null)
                {
                    return true;
                }
                if(item.Contents!= null && item.Contents.Widgets.Count==0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// ViewOrder is a plain value that is left out of JSON and raises no notification.
        /// </summary>
        [JsonIgnore]
        public int ViewOrder { get; set; }
    }
}
