/*
 * Backs the property panel of a simple weather widget. It loads the selected widget's metadata
 * into a WeatherMediaInfo and exposes its city, font, colour, scroll and display-item settings for
 * binding. Every edit is pushed to the live SimpleWeatherWidgetPreview and written back into
 * SelectWidget.Metadata. OnSetWidgetData must run first: it detaches the change handlers, fills
 * the bindable properties while IsLoadingTextPropertyInfo keeps SaveData silent, then reattaches
 * handlers on the widget, on this view model and on MediaInfo, its Effects and its Font. From then
 * on, ModelPropertyChanged, WeatherMediaInfo_PropertyChanged, EffectsPropertyChanged and
 * SelectWidgetPropertyChanged turn each change into preview calls plus a save, and city search
 * fills CityStringList from an asynchronous HTTP query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;


using Config;


using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.Win32;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Brireria.Base.Log;
using Brireria.Base.Network.Http;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;

using Brireria.Core.Device.Model;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.UI.Common;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty.Common;

namespace Brireria.UI.Program.ViewModel.RightProperty.Weather
{
    public class WeatherPropertyControlViewModel : WidgetPropertyBaseViewModel
    {
        /// <summary>设备模型，用于判断是否支持页面按时长播放</summary>
        private DeviceModel? _deviceModel;

        /// <summary>
        /// Cached preview found by SetPreview. JsonIgnore keeps it out of Json.NET serialization of
        /// this view model. Several handlers look the preview up again through PreviewManager
        /// instead of using this cached value.
        /// </summary>
        [JsonIgnore]
        public SimpleWeatherWidgetPreview PreviewWidget { get; set; }
        private WeatherMediaInfo _realTimeMediaInfo;
        /// <summary>
        /// The weather settings being edited. OnSetWidgetData either takes the object already in
        /// SelectWidget.Metadata or deserializes one. Most handlers return early while this is
        /// null.
        /// </summary>
        public WeatherMediaInfo MediaInfo
        {
            get => _realTimeMediaInfo;
            set
            {
                // IsDurationEnabled reads settings that move with the media info, so both duration
                // flags are re-announced only when the reference actually changes.
                var isChanged = SetProperty(ref _realTimeMediaInfo, value);
                if (isChanged)
                {
                    RaisePropertyChanged(nameof(IsDurationVisible));
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                }
            }
        }



        /// <summary>
        /// Excluded from Json.NET serialization of the view model. Nothing in this class reads or
        /// writes it.
        /// </summary>
        [JsonIgnore]
        public ItemsControl DisListControl { get; set; }

        private SolidColorBrush _selectedBrush;
        public SolidColorBrush SelectedBrush
        {
            get => _selectedBrush;
            set
            {
                SetProperty(ref _selectedBrush, value);
            }
        }
        private ObservableCollection<EnvironmentDataItem> _displayItems;
        /// <summary>
        /// The setter raises a notification on every assignment, even with the same reference. As a
        /// result, each set runs the DisplayItems branch of ModelPropertyChanged, which writes the
        /// items back into MediaInfo.
        /// </summary>
        public ObservableCollection<EnvironmentDataItem> DisplayItems
        {
            get { return _displayItems; }
            set
            {
                _displayItems = value;
                RaisePropertyChanged(nameof(DisplayItems));
            }
        }

        /// <summary>
        /// 终端选择的字体
        /// </summary>
        private TerminalFontInfo _selectedFont;
        public TerminalFontInfo SelectedFont
        {
            get => _selectedFont;
            set
            {
                SetProperty(ref _selectedFont, value);
            }
        }
        /// <summary>
        /// 终端字体列表
        /// </summary>
        private ObservableCollection<TerminalFontInfo> _terminalFontInfoList;
        public ObservableCollection<TerminalFontInfo> TerminalFontInfoList
        {
            get => _terminalFontInfoList;
            set
            {
                SetProperty(ref _terminalFontInfoList, value);
            }
        }

        private ObservableCollection<MemberValue> _scrollTypeList;
        public ObservableCollection<MemberValue> ScrollTypeList
        {
            get => _scrollTypeList;
            set
            {
                SetProperty(ref _scrollTypeList, value);
            }
        }
        private MemberValue _selectedScrollType;
        public MemberValue SelectedScrollType
        {
            get => _selectedScrollType;
            set
            {
                SetProperty(ref _selectedScrollType, value);
            }
        }
        private string _cityName = "";
        public string CityName
        {
            get { return _cityName; }
            set
            {
                SetProperty(ref _cityName, value);
            }
        }

        private ObservableCollection<SelectedCityItem> _cityStringList = new ObservableCollection<SelectedCityItem>();
        public ObservableCollection<SelectedCityItem> CityStringList
        {
            get { return _cityStringList; }
            set
            {
                SetProperty(ref _cityStringList, value);
            }
        }

        private SelectedCityItem _selectedCityItem;
        public SelectedCityItem SelectedCityItem
        {
            get { return _selectedCityItem; }
            set
            {
                SetProperty(ref _selectedCityItem, value);
            }
        }

        /// <summary>
        /// Each instance gets its own fresh GUID strings, so two panels never share these names.
        /// </summary>
        public string GroupName1 { get; set; } = Guid.NewGuid().ToString();
        public string GroupName2 { get; set; } = Guid.NewGuid().ToString();
        public string GroupName3 { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Starts as true, matching a widget whose MoveType is Static. OnSetWidgetData always sets
        /// IsStatic and IsScroll as opposites.
        /// </summary>
        private bool _isStatic = true;
        public bool IsStatic
        {
            get { return _isStatic; }
            set
            {
                var oldValue = _isStatic;
                if (SetProperty(ref _isStatic, value))
                {
                    // The getters of IsDurationVisible and IsDurationEnabled are re-run through
                    // these notifications, and each getter call also writes a debug line.
                    NLogHelper.LogDebug($"天气媒体播放时长控制：显示样式已变更 静态: {oldValue} -> {value}，将更新播放时长显示和可用性状态");
                    RaisePropertyChanged(nameof(IsDurationVisible));
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                }
            }
        }

        private bool _isScroll;
        public bool IsScroll
        {
            get { return _isScroll; }
            set
            {
                var oldValue = _isScroll;
                if (SetProperty(ref _isScroll, value))
                {
                    NLogHelper.LogDebug($"天气媒体播放时长控制：显示样式已变更 滚动: {oldValue} -> {value}，将更新播放时长显示和可用性状态");
                    RaisePropertyChanged(nameof(IsDurationVisible));
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                }
            }
        }

        /// <summary>
        /// 设置设备模型后，刷新播放时长控件的可见性
        /// </summary>
        /// <param name="deviceModel">设备模型</param>
        public override void OnSetDeviceModel(DeviceModel? deviceModel)
        {
            // The device is stored in _deviceModel so that IsDurationEnabled can query
            // IsSupportPageDuration each time it is read. The two notifications at the end make
            // bindings re-read it under the new device, including when the device is null.
            base.OnSetDeviceModel(deviceModel);
            _deviceModel = deviceModel;
            if (deviceModel != null)
            {
                var isSupportPageDuration = DeviceModelExtension.IsSupportPageDuration(deviceModel);
                NLogHelper.LogDebug($"天气媒体播放时长控制：设备 {deviceModel.Sn} (产品: {deviceModel.ProductName}) 是否支持页面按时长播放: {isSupportPageDuration}");
            }
            else
            {
                NLogHelper.LogDebug("天气媒体播放时长控制：设备模型为空，使用默认能力集（不支持页面按时长播放）");
            }
            RaisePropertyChanged(nameof(IsDurationVisible));
            RaisePropertyChanged(nameof(IsDurationEnabled));
        }

        /// <summary>
        /// The new modifier hides the base IsJt, so the duration notifications fire only when IsJt
        /// is set through a WeatherPropertyControlViewModel reference. A set through a base-typed
        /// reference goes straight to base.IsJt and skips them.
        /// </summary>
        public new bool IsJt
        {
            get => base.IsJt;
            set
            {
                if (base.IsJt != value)
                {
                    base.IsJt = value;
                    RaisePropertyChanged(nameof(IsDurationVisible));
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                }
            }
        }

        /// <summary>
        /// 播放时长控件的可见性
        /// 无论单行还是多行，当前都在展示滚动 → 显示
        /// 关闭滚动 → 显示
        /// </summary>
        public bool IsDurationVisible
        {
            // Always returns true, whatever the line mode and style. The mode and style strings
            // are computed only for the debug log.
            get
            {
                var mode = IsShowInOneLine ? "单行" : "多行";
                var style = IsStatic ? "STATIC" : (IsScroll ? "SCROLL" : "UNKNOWN");
                NLogHelper.LogDebug($"天气媒体播放时长控制：IsDurationVisible = true (模式: {mode}, 显示样式: {style})");
                return true;
            }
        }

        /// <summary>
        /// 播放时长控件是否可编辑（IsEnabled状态）
        /// 单行滚动且设备支持页面按时长播放 → 禁用（只读）
        /// 单行滚动且设备不支持页面按时长播放 → 启用
        /// 多行 → 启用
        /// 非滚动（静态）→ 启用
        /// </summary>
        public bool IsDurationEnabled
        {
            // The checks run in order: multi-line, then single-line static, then single-line
            // scroll. Trace: IsShowInOneLine = true, IsStatic = false, IsScroll = true, and a
            // device for which IsSupportPageDuration is true gives false, so the duration is
            // read-only. The same case on a device without that capability gives true.
            get
            {
                // 多行模式下，播放时长始终可编辑
                if (!IsShowInOneLine)
                {
                    NLogHelper.LogDebug($"天气媒体播放时长控制：IsDurationEnabled = true (多行模式，始终可用)");
                    return true;
                }

                // 单行下"静态"(Static)：播放时长可编辑，行为显而易见
                if (IsStatic)
                {
                    NLogHelper.LogDebug($"天气媒体播放时长控制：IsDurationEnabled = true (单行-静态，始终可用)");
                    return true;
                }

                // 单行下"滚动"(Scroll)：如果设备支持页面按时长播放（JOINTED/客户端主导分页），
                // 则由客户端控制分页，播放时长不可编辑；否则可以编辑
                if (IsScroll)
                {
                    // _deviceModel may be null here. The result then depends entirely on what
                    // IsSupportPageDuration returns for null.
                    var isSupportPageDuration = DeviceModelExtension.IsSupportPageDuration(_deviceModel);
                    var shouldBeDisabled = isSupportPageDuration;
                    var deviceInfo = _deviceModel != null ? $"设备 {_deviceModel.Sn}" : "设备为空";
                    var reason = isSupportPageDuration ? "设备支持页面按时长播放，滚动时禁用播放时长编辑" : "设备不支持页面按时长播放，滚动时允许编辑播放时长";
                    NLogHelper.LogDebug($"天气媒体播放时长控制：IsDurationEnabled = {!shouldBeDisabled} (单行-滚动, {deviceInfo}, 能力集IsSupportPageDuration: {isSupportPageDuration}, 原因: {reason})");
                    return !shouldBeDisabled;
                }

                // Reached only in single-line mode when IsStatic and IsScroll are both false.
                NLogHelper.LogDebug($"天气媒体播放时长控制：IsDurationEnabled = true (其他情况默认可用)");
                return true;
            }
        }
        /// <summary>
        /// 一行显示  多行显示
        /// </summary>
        private bool _isShowInOneLine;
        /// <summary>
        /// Only IsDurationEnabled is re-announced here, because IsDurationVisible does not depend
        /// on the line mode. ModelPropertyChanged copies the value into MediaInfo.IsShowInOneLine.
        /// </summary>
        public bool IsShowInOneLine
        {
            get { return _isShowInOneLine; }
            set
            {
                var oldValue = _isShowInOneLine;
                if (SetProperty(ref _isShowInOneLine, value))
                {
                    NLogHelper.LogDebug($"天气媒体播放时长控制：显示模式已变更 单行/多行: {oldValue} -> {value}，将更新播放时长可用性状态");
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                }
            }
        }
        private ICommand _setDisplayList;

        private ICommand _dataChangedCommand;

        /// <summary>
        /// Folder the font dialog opens in. It starts at the desktop and is updated after every
        /// confirmed pick, even when adding the font then fails.
        /// </summary>
        private string _lastSelectedPath;

        public WeatherPropertyControlViewModel()
        {
            // TextFontDataContext calls TextFontPropertyChangedAction when a text attribute
            // changes there. That path is how edits made in the shared text editor reach the
            // preview and the saved metadata.
            _textFontDataContext = new TextAttributesBaseViewModel
            {
                PropertyChangedAction = TextFontPropertyChangedAction
            };

            ScrollTypeList = new ObservableCollection<MemberValue>(new MemberValue().GetScrollType10(false));
            // PreviewWidget is set here only if SelectWidget is already set and has a registered
            // weather preview. OnSetWidgetData calls SetPreview again once a widget is loaded.
            SetPreview();
            _lastSelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            TerminalFontInfoList = new ObservableCollection<TerminalFontInfo>(CustomFontManager.Instance.DefaultFontInfoList);
            SelectFontCommand = new DelegateCommand<object>(OnSelectFontCommand, arg => true);
        }

        /// <summary>
        /// True while OnSetWidgetData is filling properties. SaveData and
        /// TextFontPropertyChangedAction return early while it is set, so loading does not write
        /// back partially filled data. SaveWidgetData called directly is not gated by it.
        /// </summary>
        private bool IsLoadingTextPropertyInfo { get; set; }
        private void MediaInfoTextInfoFont_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            // Size and IsUnderline only need the preview's font JSON rebuilt. Style also needs the
            // bold and italic check boxes brought in line with it first.
            if (e.PropertyName == "Size")//规格
            {
                SetFont(PreviewWidget);
            }
            if (e.PropertyName == "IsUnderline")//下划线
            {
                SetFont(PreviewWidget);
            }
            if (e.PropertyName == "Style")//字体样式
            {
                // This switch is the inverse of SetStyle. For example, BOLD_ITALIC sets both flags
                // to true, and NORMAL clears both. Any other Style value leaves the flags
                // unchanged.
                switch (MediaInfo.TextInfo.Font.Style)
                {
                    case CustomFontStyle.NORMAL:
                        MediaInfo.IsBoldChecked = false;
                        MediaInfo.IsItalicChecked = false;
                        break;
                    case CustomFontStyle.BOLD:
                        MediaInfo.IsBoldChecked = true;
                        MediaInfo.IsItalicChecked = false;
                        break;
                    case CustomFontStyle.ITALIC:
                        MediaInfo.IsBoldChecked = false;
                        MediaInfo.IsItalicChecked = true;
                        break;
                    case CustomFontStyle.BOLD_ITALIC:
                        MediaInfo.IsBoldChecked = true;
                        MediaInfo.IsItalicChecked = true;
                        break;
                }
                SetFont(PreviewWidget);
            }
        }   
        /// <summary>
        /// Copies the text attributes of MediaInfo.TextInfo into a FontProperty and sends it to the
        /// preview as JSON, followed by the full display style. Does nothing when either the
        /// preview or MediaInfo is null, so callers can pass an unresolved preview.
        /// </summary>
        public void SetFont(SimpleWeatherWidgetPreview weatherMediaInfo)
        {
            if (weatherMediaInfo == null || MediaInfo == null)
            {
                return;
            }

            var fontInfo = new FontProperty
            {
                Font = MediaInfo.TextInfo.Font,
                TextColor = MediaInfo.TextInfo.TextColor,
                LetterSpacing = MediaInfo.TextInfo.LetterSpacing,
                ShadowColor = MediaInfo.TextInfo.ShadowColor,
                ShadowDx = MediaInfo.TextInfo.ShadowDx,
                ShadowDy = MediaInfo.TextInfo.ShadowDy,
                ShadowRadius = MediaInfo.TextInfo.ShadowRadius,
                StrokeEnable = MediaInfo.TextInfo.StrokeEnable,
                StrokeWidth = MediaInfo.TextInfo.StrokeWidth,
                ShadowEnable = MediaInfo.TextInfo.ShadowEnable,
                StrokeColor = MediaInfo.TextInfo.StrokeColor
            };
            string font = JsonConvert.SerializeObject(fontInfo);
            weatherMediaInfo.SetFontStyle(font);
            weatherMediaInfo.SetDisplayStyle(MediaInfo);

        }
        /// <summary>
        /// Handles MediaInfo's own change events. Every property name, listed or not, ends with
        /// SaveData, which is itself skipped while loading.
        /// </summary>
        private void WeatherMediaInfo_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (MediaInfo == null)
            {
                return;
            }
            switch (e.PropertyName)
            {
                case "RefreshPeriod":
                case "CityNewCode":
                case "CityName":
                    // RefreshPeriod is not part of this payload. A change to it only re-sends the
                    // current city code and area to the preview.
                    var cityProperty = new CityProperty
                    {
                        CityNewCode = MediaInfo.CityNewCode,
                        AreaAttribute = MediaInfo.AreaAttribute,
                    };
                    PreviewWidget?.SetCity(JsonConvert.SerializeObject(cityProperty));
                    break;
                case "WeatherSource":
                case "TextAntialiasing":
                    SetFontAntialiasing(PreviewWidget);
                    break;
                case "TemperatureUnit":
                case "IsShowUnit":
                    // Without a temperature string there is nothing for UpdateSign to rewrite. The
                    // change is still saved below.
                    if (MediaInfo.Temperature == null)
                        break;
                    UpdateSign();
                    break;
                case "IsBoldChecked":
                {
                    // Rebuilds Font.Style from both check boxes, so either box changing gives the
                    // same result as setting Style directly.
                    CustomFontStyle customFontStyle = SetStyle();
                    MediaInfo.TextInfo.Font.Style = customFontStyle;
                    SetFont(PreviewWidget);
                    break;
                }
                case "IsItalicChecked":
                {
                    CustomFontStyle customFontStyle = SetStyle();
                    MediaInfo.TextInfo.Font.Style = customFontStyle;
                    SetFont(PreviewWidget);
                    break;
                }
                case "SpeedLevel":
                    // SpeedLevel and SpeedPx each overwrite Effects.Speed when they change,
                    // whichever mode is active. EffectsPropertyChanged picks between them by
                    // SpeedByPixelEnable when an Effects property changes.
                    MediaInfo.Effects.Speed = (float)MediaInfo.SpeedLevel;
                    PreviewWidget?.SetDisplayStyle(MediaInfo);
                    break;
                case "SpeedPx":
                    MediaInfo.Effects.Speed = (float)MediaInfo.SpeedPx;
                    PreviewWidget?.SetDisplayStyle(MediaInfo);
                    break;
            }
            SaveData(null);
        }
        /// <summary>
        /// Switches the unit marker inside both temperature strings. Example: with IsShowUnit true
        /// and Celsius, "25°" becomes "25℃". With IsShowUnit false and Celsius, "25℃" becomes
        /// "25°". Returns without change if either string is null, and any exception is swallowed,
        /// leaving the strings as they were at that point.
        /// </summary>
        public void UpdateSign()
        {
            try
            {

                if (MediaInfo.Temperature == null || MediaInfo.CurTemperature == null)
                    return;
                if (MediaInfo.IsShowUnit)
                {
                    if (MediaInfo.TemperatureUnit == TemperatureUnit.Fahrenheit)
                    {
                        MediaInfo.Temperature = MediaInfo.Temperature.Replace("°", "℉");
                        MediaInfo.CurTemperature = MediaInfo.CurTemperature.Replace("°", "℉");
                    }
                    else
                    {
                        MediaInfo.Temperature = MediaInfo.Temperature.Replace("°", "℃");
                        MediaInfo.CurTemperature = MediaInfo.CurTemperature.Replace("°", "℃");
                    }
                }
                else
                {
                    if (MediaInfo.TemperatureUnit == TemperatureUnit.Fahrenheit)
                    {
                        MediaInfo.Temperature = MediaInfo.Temperature.Replace("℉", "°");
                        MediaInfo.CurTemperature = MediaInfo.CurTemperature.Replace("℉", "°");
                    }
                    else
                    {
                        MediaInfo.Temperature = MediaInfo.Temperature.Replace("℃", "°");
                        MediaInfo.CurTemperature = MediaInfo.CurTemperature.Replace("℃", "°");
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Sends the same font JSON and display style as SetFont, then the TextAntialiasing flag
        /// through SetSharpened. WeatherMediaInfo_PropertyChanged uses this path for both
        /// WeatherSource and TextAntialiasing changes.
        /// </summary>
        public void SetFontAntialiasing(SimpleWeatherWidgetPreview weatherMediaInfo)
        {
            if (weatherMediaInfo == null || MediaInfo == null)
            {
                return;
            }
            var fontInfo = new FontProperty
            {
                Font = MediaInfo.TextInfo.Font,
                TextColor = MediaInfo.TextInfo.TextColor,
                LetterSpacing = MediaInfo.TextInfo.LetterSpacing,
                ShadowColor = MediaInfo.TextInfo.ShadowColor,
                ShadowDx = MediaInfo.TextInfo.ShadowDx,
                ShadowDy = MediaInfo.TextInfo.ShadowDy,
                ShadowRadius = MediaInfo.TextInfo.ShadowRadius,
                StrokeEnable = MediaInfo.TextInfo.StrokeEnable,
                StrokeWidth = MediaInfo.TextInfo.StrokeWidth,
                ShadowEnable = MediaInfo.TextInfo.ShadowEnable,
                StrokeColor = MediaInfo.TextInfo.StrokeColor
            };
            string font = JsonConvert.SerializeObject(fontInfo);
            weatherMediaInfo?.SetFontStyle(font);
            weatherMediaInfo?.SetDisplayStyle(MediaInfo);
            weatherMediaInfo?.SetSharpened(MediaInfo.TextAntialiasing);
        }

        /// <summary>
        /// Maps the two check boxes to one style. Italic with bold gives BOLD_ITALIC, italic alone
        /// gives ITALIC, bold alone gives BOLD, and neither gives NORMAL.
        /// </summary>
        private CustomFontStyle SetStyle()
        {
            CustomFontStyle customFontStyle;
            if (MediaInfo.IsItalicChecked)
            {
                if (MediaInfo.IsBoldChecked)
                {
                    customFontStyle = CustomFontStyle.BOLD_ITALIC;//加粗&&倾斜
                }
                else
                {
                    customFontStyle = CustomFontStyle.ITALIC;//倾斜
                }
            }
            else if (MediaInfo.IsBoldChecked)
            {
                customFontStyle = CustomFontStyle.BOLD;//加粗
            }
            else
            {
                //都不使用
                customFontStyle = CustomFontStyle.NORMAL;//默认
            }
            return customFontStyle;
        }

        /// <summary>
        /// Runs on every change to any Effects property. Speed is taken from SpeedPx when
        /// SpeedByPixelEnable is set and from SpeedLevel otherwise. It saves through SaveWidgetData
        /// directly, so the loading flag does not stop it and Metadata is not reassigned here.
        /// </summary>
        private void EffectsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (MediaInfo == null)
            {
                return;
            }
            if (MediaInfo.Effects.SpeedByPixelEnable)
            {
                MediaInfo.Effects.Speed = (float)MediaInfo.SpeedPx;
            }
            else
            {
                MediaInfo.Effects.Speed = (float)MediaInfo.SpeedLevel;
            }
            GetPreview()?.SetDisplayStyle(MediaInfo);
            SaveWidgetData();
        }

        public ICommand SelectFontCommand { get; set; }
        /// <summary>
        /// Lets the user pick a .ttf file and installs it through CustomFontManager. An install
        /// that returns no font family shows an error and stops. Fonts are de-duplicated by family
        /// name. Only a new family is added to TerminalFontInfoList and registered with the preview
        /// renderer.
        /// </summary>
        public void OnSelectFontCommand(object obj)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "(*.ttf)|*.ttf",
                InitialDirectory = _lastSelectedPath
            };
            var result = dialog.ShowDialog();
            if (result == true)
            {
                string fontPath = dialog.FileName;
                _lastSelectedPath = System.IO.Path.GetDirectoryName(fontPath);
                var fontFamily = CustomFontManager.AddFontToSystem(fontPath);
                if (fontFamily == null)
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("FontAddFail"), ResultType.Error);
                    return;
                }

                var fontInfo = new TerminalFontInfo()
                {
                    FontPath = fontPath,
                    FontFamilyName = fontFamily.Name,
                };


                //查重
                if (TerminalFontInfoList.ToList().Exists(r => r.FontFamilyName.Equals(fontInfo.FontFamilyName)))
                {
                    return;
                }
                else
                {
                    TerminalFontInfoList.Add(fontInfo);
                }
                RtPreviewDll.AddSystemFont(fontInfo.FontPath, fontInfo.FontFamilyName);
            }
        }

        /// <summary>
        /// Looks up the preview by the widget's Uuid string. When the lookup fails or finds a
        /// different preview type, the previous PreviewWidget is kept.
        /// </summary>
        private void SetPreview()
        {
            if (SelectWidget != null && PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is SimpleWeatherWidgetPreview preview)
            {
                this.PreviewWidget = preview;
            }
        }

        /// <summary>
        /// Same lookup as SetPreview, but the result is returned instead of cached, and it is null
        /// when nothing matches.
        /// </summary>
        private SimpleWeatherWidgetPreview GetPreview()
        {
            SimpleWeatherWidgetPreview preview = null;
            if (SelectWidget != null && PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is SimpleWeatherWidgetPreview widgetPreview)
            {
                preview = widgetPreview;
            }

            return preview;
        }

        /// <summary>
        /// Loads a widget into the panel. Handlers are detached and IsLoadingTextPropertyInfo is
        /// set first, so the property assignments below neither run ModelPropertyChanged nor save.
        /// Both are restored at the end, in that order.
        /// </summary>
        protected override void OnSetWidgetData(WidgetData widgetData)
        {
            if (widgetData == null)
                return;

            widgetData.PropertyChanged -= SelectWidgetPropertyChanged;
            PropertyChanged -= ModelPropertyChanged;
            IsLoadingTextPropertyInfo = true;
            WidgetOrderName = string.Format(ResourceDictionaryManager.GetResource("Program_weather"), widgetData.ZOrder);

            // 添加空值检查防止 NullReferenceException
            if (SelectWidget == null || SelectWidget.Metadata == null)
            {
                return;
            }

            // 处理SelectWidget.Metadata可能是JsonElement或WeatherMediaInfo的情况
            if (SelectWidget.Metadata is WeatherMediaInfo weatherMediaInfo)
            {
                // 直接引用内存对象，Effects的PropertyChanged会触发保存并同步回来
                MediaInfo = weatherMediaInfo;
            }
            else
            {
                // 如果不是WeatherMediaInfo类型，尝试反序列化
                var mediaInfo = iJsonConvert.DeserializeObject<WeatherMediaInfo>(SelectWidget.Metadata.ToString());
                if (mediaInfo != null)
                {
                    MediaInfo = mediaInfo;
                    // 将历史字符串数据写回SelectWidget.Metadata，确保内存对象统一
                    SelectWidget.Metadata = mediaInfo;
                }
            }

            if (MediaInfo == null)
            {
                return;
            }

            // 兼容性迁移：历史Metadata中的RefreshPeriod统一规范化，值有变化时保存。
            var rawRefreshPeriod = TryGetRawRefreshPeriod(SelectWidget.Metadata) ?? MediaInfo.RefreshPeriod;
            var normalizedRefreshPeriod = WeatherMediaInfo.NormalizeRefreshPeriod(rawRefreshPeriod);
            MediaInfo.RefreshPeriod = normalizedRefreshPeriod;
            if (normalizedRefreshPeriod != rawRefreshPeriod)
            {
                NLogHelper.LogInfo($"天气组件历史数据迁移：RefreshPeriod {rawRefreshPeriod}ms -> {normalizedRefreshPeriod}ms，已触发保存。");
                SaveWidgetData();
            }
            // SetCodeValue is called only when no city is stored yet. The city name then seeds
            // CityName and the city search below, which runs explicitly because
            // ModelPropertyChanged is detached at this point.
            if (string.IsNullOrWhiteSpace(MediaInfo.AreaAttribute.City))
            {
                MediaInfo.SetCodeValue();
            }
            CityName = MediaInfo.AreaAttribute.City;
            GetCityStrListFromHrfeng();
            // For Static widgets the scroll type list selection is left as it was. For any other
            // MoveType it is matched by enum name against the Svalue strings.
            if (MediaInfo.Effects.MoveType != MoveType.Static)
            {
                SelectedScrollType = ScrollTypeList.FirstOrDefault(x => x.Svalue == MediaInfo.Effects.MoveType.ToString());
            }
            IsShowInOneLine = MediaInfo.IsShowInOneLine;
            if (MediaInfo.DisItems == null)
            {
                // Widgets saved without display items get the default weather items for the
                // current IsJt value.
                MediaInfo.DisItems = WeatherRTdataItems.SetWeatherDefault(IsJt).ToList();
            }
            // The panel edits a deep copy of DisItems. ModelPropertyChanged writes the copy back
            // when DisplayItems is replaced, so edits inside the collection do not touch
            // MediaInfo.DisItems directly. Building the collection goes through the UI dispatcher.
            DisplayItems = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                DisplayItems = new ObservableCollection<EnvironmentDataItem>(iJsonConvert.CopyObject<List<EnvironmentDataItem>>(MediaInfo.DisItems));
            });
            UpdateTextInfo();
            // ConvertHexToSolidColorBrush throws when TextColor is empty or not 6 or 8 hex digits
            // after an optional #.
            SelectedBrush = ConvertHexToSolidColorBrush(MediaInfo.TextInfo.TextColor);
            IsStatic = MediaInfo.Effects.MoveType == MoveType.Static;
            IsScroll = !IsStatic;
            SetPreview();
            widgetData.PropertyChanged += SelectWidgetPropertyChanged;
            PropertyChanged += ModelPropertyChanged;
            if (MediaInfo != null)
            {
                // Each subscription is removed before it is added, so loading the same MediaInfo
                // twice leaves one handler per event rather than two.
                MediaInfo.Effects.PropertyChanged -= EffectsPropertyChanged;
                MediaInfo.Effects.PropertyChanged += EffectsPropertyChanged;
                MediaInfo.TextInfo.Font.PropertyChanged -= MediaInfoTextInfoFont_PropertyChanged;
                MediaInfo.TextInfo.Font.PropertyChanged += MediaInfoTextInfoFont_PropertyChanged;
                MediaInfo.PropertyChanged -= WeatherMediaInfo_PropertyChanged;
                MediaInfo.PropertyChanged += WeatherMediaInfo_PropertyChanged;
            }
            IsLoadingTextPropertyInfo = false;
        }

        /// <summary>
        /// Duration changes go to the preview as an int, truncating any fraction, and use the save
        /// that recalculates duration. Any other widget property change is saved plainly.
        /// </summary>
        private void SelectWidgetPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (SelectWidget == null || MediaInfo == null)
            {
                return;
            }
            SimpleWeatherWidgetPreview preview = null;
            if (SelectWidget != null && PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is SimpleWeatherWidgetPreview widgetPreview)
            {
                preview = widgetPreview;
            }
            if (e.PropertyName == "Duration")
            {
                preview?.SetWidgetDuration((int)SelectWidget.Duration);
                SaveWidgetDataWithDurationRecalculate(true);
                return;
            }
            SaveWidgetData();
        }

        /// <summary>
        /// Reacts to this view model's own notifications after loading. Each handled property
        /// updates MediaInfo and the preview, then falls through to SaveData. Unhandled names, such
        /// as the duration flags, return at default without saving.
        /// </summary>
        private void ModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (MediaInfo == null)
            {
                return;
            }
            SimpleWeatherWidgetPreview preview = null;
            if (SelectWidget != null && PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is SimpleWeatherWidgetPreview widgetPreview)
            {
                preview = widgetPreview;
            }
            switch (e.PropertyName)
            {
                case nameof(SelectedBrush):
                    SetWidgetFontColor();
                    SetFont(preview);
                    break;
                case nameof(DisplayItems):
                    {
                        if (DisplayItems == null || MediaInfo == null)
                        {
                            return;
                        }
                        MediaInfo.SetRegular(DisplayItems.ToList(), IsJt);
                        // The temperature unit is inferred from the first selected item keyed $c
                        // or $t. A UnitStr containing ℉ gives Fahrenheit with the unit shown, "F"
                        // gives Fahrenheit with it hidden, "℃" gives Celsius shown, and "°" gives
                        // Celsius hidden.
                        var sourse = DisplayItems.FirstOrDefault(r => (r.Key == "$c" || r.Key == "$t") && r.IsSelected);
                        if (sourse != null && sourse.UnitStr != null)
                        {
                            MediaInfo.TemperatureUnit = (sourse.UnitStr.Contains('℉') ||
                                                         sourse.UnitStr.Contains('F'))
                                ? TemperatureUnit.Fahrenheit
                                : TemperatureUnit.Celsius;
                            MediaInfo.IsShowUnit = sourse.UnitStr.Contains('℉') ||
                                                       sourse.UnitStr.Contains('℃');
                        }
                        MediaInfo.DisItems = DisplayItems?.ToList();
                        SetDisplayItems();
                        break;
                    }
                case nameof(SelectedScrollType):
                    if (SelectedScrollType != null)
                    {
                        // Enum.Parse throws when Svalue is not a MoveType name. Clearing the
                        // selection to null leaves MoveType unchanged but still updates and saves
                        // the preview.
                        MediaInfo.Effects.MoveType = (MoveType)Enum.Parse(typeof(MoveType), SelectedScrollType.Svalue);
                    }
                    preview?.SetDisplayStyle(this.MediaInfo);
                    break;
                case nameof(IsStatic):
                    // Only a true value writes MoveType.Static. Setting IsStatic to false changes
                    // nothing until IsScroll becomes true.
                    if (IsStatic)
                    {
                        MediaInfo.Effects.MoveType = MoveType.Static;
                        SetFont(preview);
                    }
                    RaisePropertyChanged(nameof(IsDurationVisible));
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                    break;
                case nameof(IsScroll):
                    if (IsScroll)
                    {
                        // With no scroll type chosen yet, the first entry of ScrollTypeList is
                        // used. That entry must exist, because indexing an empty list throws.
                        if (SelectedScrollType == null)
                        {
                            SelectedScrollType = ScrollTypeList[0];
                        }
                        MediaInfo.Effects.MoveType = (MoveType)Enum.Parse(typeof(MoveType), ScrollTypeList.FirstOrDefault(x => x.Svalue == SelectedScrollType?.Svalue)?.Svalue);
                        SetFont(preview);
                    }
                    RaisePropertyChanged(nameof(IsDurationVisible));
                    RaisePropertyChanged(nameof(IsDurationEnabled));
                    break;
                case nameof(CityName):
                    {
                        // An empty name skips both the city query and the save.
                        if (CityName == "")
                        {
                            return;
                        }
                        GetCityStrListFromHrfeng();
                        break;
                    }
                case nameof(SelectedCityItem):
                    {
                        if (SelectedCityItem == null)
                        {
                            return;
                        }
                        // Assigning CityName here raises its own change, which runs the CityName
                        // case again and starts another city query with the chosen name.
                        MediaInfo.CityNewCode = SelectedCityItem.CityCode;
                        MediaInfo.WeatherSource = SelectedCityItem.TypeSource;
                        MediaInfo.AreaAttribute.City = CityName = SelectedCityItem.City;
                        break;
                    }
                case nameof(IsShowInOneLine):
                    MediaInfo.IsShowInOneLine = IsShowInOneLine;
                    SetFont(preview);
                    break;
                default:
                    return;
            }
            SaveData(null);
        }
        /// <summary>
        /// Sends the display template from MediaInfo.Regular, the unit enum name and a show or hide
        /// flag for the symbol. The preview is looked up fresh for each call.
        /// </summary>
        private void SetDisplayItems()
        {
            SimpleWeatherWidgetPreview preview = null;
            if (SelectWidget != null && PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is SimpleWeatherWidgetPreview widgetPreview)
            {
                preview = widgetPreview;
            }
            if (MediaInfo == null)
            {
                return;
            }
            preview?.SetCustomContent(MediaInfo.Regular);
            preview?.SetTmpUnit(MediaInfo.TemperatureUnit.ToString());
            preview?.SetTmpSymbol(MediaInfo.IsShowUnit ? "show" : "hide");
        }

        private void SetWidgetFontColor()
        {
            if (MediaInfo == null)
            {
                return;
            }
            // SolidColorBrush.ToString produces #AARRGGBB, which ConvertHexToSolidColorBrush
            // accepts when the widget is loaded again.
            MediaInfo.TextInfo.TextColor = SelectedBrush.ToString();
        }
        /// <summary>
        /// Accepts 6 or 8 hex digits with an optional leading #. Examples: "FF8800" gives alpha
        /// 255, red 255, green 136, blue 0. "#80FF0000" gives alpha 128, red 255, green 0, blue 0.
        /// Empty input or a wrong length throws ArgumentException, and non-hex digits make
        /// byte.Parse throw.
        /// </summary>
        public static SolidColorBrush ConvertHexToSolidColorBrush(string hexColor)
        {
            if (string.IsNullOrEmpty(hexColor))
            {
                throw new ArgumentException("输入的十六进制颜色字符串不能为空。");
            }
            // 移除可能存在的 # 符号
            if (hexColor.StartsWith("#"))
            {
                hexColor = hexColor.Substring(1);
            }
            if (hexColor.Length != 6 && hexColor.Length != 8)
            {
                throw new ArgumentException("输入的十六进制颜色字符串格式不正确，应为 #RRGGBB 或 #AARRGGBB。");
            }
            byte alpha = 255;
            byte red;
            byte green;
            byte blue;
            if (hexColor.Length == 6)
            {
                red = byte.Parse(hexColor.Substring(0, 2), NumberStyles.HexNumber);
                green = byte.Parse(hexColor.Substring(2, 2), NumberStyles.HexNumber);
                blue = byte.Parse(hexColor.Substring(4, 2), NumberStyles.HexNumber);
            }
            else
            {
                alpha = byte.Parse(hexColor.Substring(0, 2), NumberStyles.HexNumber);
                red = byte.Parse(hexColor.Substring(2, 2), NumberStyles.HexNumber);
                green = byte.Parse(hexColor.Substring(4, 2), NumberStyles.HexNumber);
                blue = byte.Parse(hexColor.Substring(6, 2), NumberStyles.HexNumber);
            }
            return new SolidColorBrush(System.Windows.Media.Color.FromArgb(alpha, red, green, blue));
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand SetDisplayListCommand
        {
            get
            {
                if (_setDisplayList == null)
                {
                    _setDisplayList = new DelegateCommand<object>(SetDisplayList);
                }
                return _setDisplayList;
            }
        }

        /// <summary>
        /// Opens a modal editor on a deep copy of DisplayItems, or on null when MediaInfo is null.
        /// Flag 1 replaces DisplayItems with another copy, which drives the DisplayItems case of
        /// ModelPropertyChanged. Flag 0 discards the edits. SaveData runs after the dialog closes
        /// in either case.
        /// </summary>
        private void SetDisplayList(object obj)
        {
            EnvironMentEdit environMentEdit = new EnvironMentEdit(MediaInfo == null ? null : iJsonConvert.CopyObject<ObservableCollection<EnvironmentDataItem>>(DisplayItems), MediaTypeEnum.SIMPLE_WEATHER, true, IsJt);
            if (environMentEdit.DataContext is not EnviromentDataViewModel viewModel)
            {
                return;
            }
            viewModel.SetListAction = (flag, items) =>
            {
                switch (flag)
                {
                    case 0:
                        return;
                    case 1:
                        DisplayItems = iJsonConvert.CopyObject<ObservableCollection<Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia.EnvironmentDataItem>>(items);
                        break;
                }
            };
            environMentEdit.ShowDialog();
            SaveData(null);
        }

        /// <summary>
        /// 按城市名称查询匹配的城市列表
        /// </summary>
        private void GetCityStrListFromHrfeng()
        {
            // zh_TW is sent as "zh-hk". Every other language is sent as its enum name.
            string language = CommonAppConfig.AppCurrentLanguage == LanguageType.zh_TW ? "zh-hk" : CommonAppConfig.AppCurrentLanguage.ToString();

            NetHttpClient netHttpClient = new NetHttpClient(new System.Net.Http.HttpClient());
            // Requests up to 50 matches for the escaped city name, treating a null name as empty.
            // A new client is created for each query, and the result comes back later through
            // HandleNodeResponseData.
            netHttpClient.GetAsync<CityProperty.WeatherCityResponse>(new UrlModel().WeatherUrlModel.WeatherCityList + $"?location={Uri.EscapeDataString(CityName ?? "")}&lang={language}&number=50", new Dictionary<string, string>(), null, null, HandleNodeResponseData);
        }

        /// <summary>
        /// A null response or response body is only logged, so CityStringList keeps its previous
        /// content.
        /// </summary>
        private void HandleNodeResponseData(HttpResponseData<CityProperty.WeatherCityResponse> result)
        {
            if (result == null || result.Data == null)
            {
                NLogHelper.LogError("weather HandleNodeResponseData resultData == null || resultData.Data == null");
                return;
            }
            OnGetCityListFromhf(result.Data.CityList);
        }
        private void OnGetCityListFromhf(List<WeatherCityMatchItem>? data)
        {
            // The list is rebuilt on the UI dispatcher because CityStringList is bound to the
            // view. It is cleared first, so a null match list leaves it empty.
            Application.Current.Dispatcher.Invoke(() =>
            {
                CityStringList.Clear();

                WeatherCityMatchListInfo weatherCityMatchListInfo = new WeatherCityMatchListInfo();
                weatherCityMatchListInfo.WeatherCityMatchList = new ObservableCollection<WeatherCityMatchItem>(data ?? new List<WeatherCityMatchItem>());
                if (weatherCityMatchListInfo != null && weatherCityMatchListInfo.StatusCode == 0 && weatherCityMatchListInfo.WeatherCityMatchList != null)
                {

                    foreach (var item in weatherCityMatchListInfo.WeatherCityMatchList)
                    {
                        // Duplicate city codes keep only the first match. An empty or null City
                        // falls back to ParentCity, and every entry is tagged with TypeSource 1,
                        // which ModelPropertyChanged copies into WeatherSource.
                        if (CityStringList.FirstOrDefault(x => x.CityCode == item.CityCode) == null)
                        {
                            CityStringList.Add(new SelectedCityItem()
                            {
                                City = item.City == "" || item.City == null ? item.ParentCity : item.City,
                                CityString = item.CityString,
                                CityCode = item.CityCode,
                                TypeSource = 1
                            });
                        }
                    }
                }
            });


        }
        #region 插件属性保存同步
        public ICommand DataChangedCommand
        {
            get
            {
                if (_dataChangedCommand == null)
                {
                    _dataChangedCommand = new DelegateCommand<object>(SaveData);
                }
                return _dataChangedCommand;
            }
        }


        /// <summary>
        /// Shared save path for panel edits. It is skipped while loading or when nothing is loaded.
        /// Otherwise it stores the live MediaInfo object, not a string, as the widget's metadata
        /// before saving.
        /// </summary>
        private void SaveData(object? obj)
        {
            if (IsLoadingTextPropertyInfo)
            {
                return;
            }
            if (SelectWidget == null || MediaInfo == null)
            {
                return;
            }
            SelectWidget.Metadata = MediaInfo;
            SaveWidgetData();
        }

        /// <summary>
        /// Called by TextFontDataContext. Unlike SetFont, it serializes the whole TextInfo object
        /// for the preview, then saves through SaveData.
        /// </summary>
        private void TextFontPropertyChangedAction()
        {
            if (IsLoadingTextPropertyInfo)
            {
                return;
            }
            if (SelectWidget == null || MediaInfo == null)
            {
                return;
            }

            if (PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is not SimpleWeatherWidgetPreview simpleWeatherWidgetPreview)
            {
                return;
            }

            string font = JsonConvert.SerializeObject(MediaInfo.TextInfo);
            simpleWeatherWidgetPreview.SetFontStyle(font);
            SaveData(null);
        }

        private TextAttributesBaseViewModel _textFontDataContext;
        public TextAttributesBaseViewModel TextFontDataContext
        {
            get => _textFontDataContext;
            set { SetProperty(ref _textFontDataContext, value); }
        }

        /// <summary>
        /// Hands MediaInfo.TextInfo to the text attribute editor, so that editor shows the loaded
        /// widget's text settings.
        /// </summary>
        private void UpdateTextInfo()
        {
            if (MediaInfo == null)
            {
                return;
            }
            TextFontDataContext.TextPropertyInfo = MediaInfo.TextInfo;
        }

        /// <summary>
        /// 兼容读取历史字符串JSON或对象中的RefreshPeriod原始值
        /// </summary>
        private static long? TryGetRawRefreshPeriod(object metadata)
        {
            try
            {
                if (metadata is string jsonText && !string.IsNullOrWhiteSpace(jsonText))
                {
                    var root = JToken.Parse(jsonText);
                    return root["refreshPeriod"]?.Value<long>();
                }

                var token = JToken.FromObject(metadata);
                return token["refreshPeriod"]?.Value<long>();
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
