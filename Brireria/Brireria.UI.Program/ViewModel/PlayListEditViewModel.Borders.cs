/*
 * Rescales a playlist to the selected device's resolution and edits the border of the selected
 * widget container. The resolution command takes width and height ratios from the old playlist
 * size, overwrites that size, rescales every container layout through UpdateXYWH and SetXYWH, and
 * saves. Only when the save succeeds does it reload the scene and check whether the orientation
 * family changed. The width, speed, colour and selection setters pass each change to both the
 * container model and its live preview, found by the container's Uuid, and then call
 * SaveData(true). RefreshBorder and the Init methods work the other way: they write backing fields
 * directly and raise change notifications, so the setters' save path does not run again.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.qt;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;
using System.Xaml;
using Brireria.UI.Program.Models;
using System.Net.Http;
using System.IO;
using Microsoft.Win32;
using Brireria.UI.Program.Interfaces;
using System.Drawing;
using Brireria.Base.Utils.Models;
using Exception = System.Exception;
using Path = System.IO.Path;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using unvell.ReoGrid;
using Color = unvell.ReoGrid.Graphics.SolidColor;
using Newtonsoft.Json;
using Brireria.BLL.Cloud.Template;
using Brireria.Core.TaskCenter;
using Brireria.Base.TrackingPoint;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.Base.Log;
using System.Linq;
namespace Brireria.UI.Program.ViewModel;

public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
{
    /// <summary>
    /// A new DelegateCommand is built on every get. Its parameter is ignored and it can always
    /// execute. The result of UpdatePlayList decides whether the scene is reloaded and whether
    /// listeners hear of an orientation change.
    /// </summary>
    public ICommand ChangeResolution
    {
        get
        {
            return new DelegateCommand<object>(
                res =>
                {
                    IsShowResolutionTip = false;
                    // Without both models there is nothing to scale against, so the command only
                    // logs. The resolution tip above has already been hidden.
                    if(DeviceModel == null || PlayListModel == null)
                    {
                        NLogHelper.LogInfo(LogModuleType.DesignMode, "ChangeResolution DeviceModel or PlayListModel is null");
                        return;
                    }
                    int selectedPlayListWidthPx = (int)Math.Round(PlayListModel.Width);
                    int selectedPlayListHeightPx = (int)Math.Round(PlayListModel.Height);
                    // The orientation family is resolved before any size changes so it can be
                    // compared after the reload. Sizes are rounded to whole pixels before they
                    // reach the resolver.
                    string familyBeforeResolutionChange = TemplateOrientationResolver.Resolve(selectedPlayListWidthPx, selectedPlayListHeightPx);

                    // The ratios must be taken before the size is overwritten below, or both would
                    // be 1. For a 1920x1080 playlist on a 1080x1920 device, offsetw is 1080/1920 =
                    // 0.5625 and offseth is 1920/1080 ≈ 1.778.
                    double offseth = DeviceModel.Height / PlayListModel.Height;
                    double offsetw = DeviceModel.Width / PlayListModel.Width;
                    PlayListModel.Height = DeviceModel.Height;
                    PlayListModel.Width = DeviceModel.Width;
                    NLogHelper.LogInfo(LogModuleType.DesignMode, $"DeviceModel.Height={DeviceModel.Height},DeviceModel.Width={DeviceModel.Width} ");
                    // This runs after the size assignment because UpdateXYWH passes the playlist's
                    // new Height and Width on as each layout's screen size.
                    UpdateXYWH(PlayListModel, offsetw, offseth);

                    var resTag = $"ChangeResolution Uuid={PlayListModel.Uuid} 目标分辨率={PlayListModel.Width}x{PlayListModel.Height} 设备={DeviceModel.Width}x{DeviceModel.Height}";
                    NLogHelper.LogInfo(LogModuleType.DesignMode, $"{resTag} | 步骤1 UpdateXYWH 后内存分辨率={PlayListModel.Width}x{PlayListModel.Height}");

                    // Persists the rescaled playlist. The returned flag gates ProgramChanged,
                    // tracking, the reload and the orientation check.
                    bool succeeded = UpdatePlayList();
                    NLogHelper.LogInfo(LogModuleType.DesignMode, $"{resTag} | 步骤2 UpdatePlayList 结果={(succeeded ? "成功" : "失败")} 当前内存分辨率={PlayListModel?.Width}x{PlayListModel?.Height}");
                    if (!succeeded)
                    {
                        NLogHelper.LogInfo(LogModuleType.DesignMode, "实时更新节目数据失败");
                    }
                    else
                    {
                        this.ProgramChanged?.Invoke(this.PlayListModel);
                    }

                    if (succeeded)
                    {
                        this.TrackMediaEdit(MediaTypeManagerOperationType.节目修改分辨率, "", $"{PlayListModel.Width}x{PlayListModel.Height}");
                        NLogHelper.LogInfo(LogModuleType.DesignMode,
                            $"{resTag} | 步骤3 调用 LoadParams(index={_selectSceneIndex})（库已为新分辨率后再合并）");
                        // LoadParams runs only after a successful save, so data merged back from
                        // storage already has the new resolution. After a failed save it is
                        // skipped so that the rescaled sizes stay in memory.
                        this.LoadParams(this.PlayListModel, _selectSceneIndex);
                        NLogHelper.LogInfo(LogModuleType.DesignMode,
                            $"{resTag} | 步骤4 收尾前内存分辨率={PlayListModel?.Width}x{PlayListModel?.Height}");
                        int familySelectedWidthPxAfter = (int)Math.Round(PlayListModel.Width);
                        int familySelectedHeightPxAfter = (int)Math.Round(PlayListModel.Height);
                        string familyAfterResolutionChange = TemplateOrientationResolver.Resolve(familySelectedWidthPxAfter, familySelectedHeightPxAfter);
                        // The resolver's strings are compared ordinally. PlayListContextChanged is
                        // raised only when the resolved family differs, not on every resolution
                        // change.
                        if (!string.Equals(familyBeforeResolutionChange, familyAfterResolutionChange, StringComparison.Ordinal))
                        {
                            NLogHelper.LogInfo(LogModuleType.DesignMode,
                                $"{resTag} | 模版列表：方/横/竖变化 {familyBeforeResolutionChange}→{familyAfterResolutionChange}，通知 PlayListContextChanged");
                            RaisePlayListContextChanged();
                        }
                    }
                    else
                    {
                        NLogHelper.LogWarn(LogModuleType.DesignMode,
                            $"{resTag} | 步骤3 跳过 LoadParams：保存失败时合并库数据会用旧分辨率覆盖当前内存");
                    }
                    // This runs whether or not the save succeeded. The related-program list is
                    // cleared, TopSelectedRelatedProgramAction gets this playlist's Uuid, and the
                    // device relation is updated by Sn and Uuid.
                    if (this.PlayListModel != null)
                    {
                        NLogHelper.LogInfo(LogModuleType.DesignMode, "修改节目分辨率，更新关联关系Sn=" + this.DeviceModel.Sn + ",Uuid=" + this.PlayListModel.Uuid);
                        ClearRelatedProgramsAction?.Invoke();
                        TopSelectedRelatedProgramAction?.Invoke(this.PlayListModel.Uuid);
                        NormalSingleton<global::BLL.Program.PlayListService>.Instance.UpdateDeviceRelatedProgram(this.DeviceModel.Sn, this.PlayListModel.Uuid);
                    }
                },
                arg => true);
        }
    }

    /// <summary>
    /// Walks every scene, every widget container on each scene's page, and every widget in each
    /// container, rescaling each container layout by the given ratios. The loops iterate ToList
    /// snapshots rather than the live collections. Real-time media widgets get _height reset from
    /// the container's new layout height before CalcRTVisible runs, so that call sees the rescaled
    /// height.
    /// </summary>
    private static void UpdateXYWH(PlayListData playListData, double offsetw, double offseth)
    {
        var list1 = playListData.SceneItems.ToList();
        foreach (var scene in list1)
        {
            var list2 = scene.Page.WidgetContainers.ToList();
            foreach (var sceneWidgetContainer in list2)
            {
                SetXYWH(sceneWidgetContainer.Layout, offsetw, offseth, playListData.Height, playListData.Width);
                var list3 = sceneWidgetContainer.Contents.Widgets.ToList();
                foreach (var sceneWidget in list3)
                {
                    if (sceneWidget.Metadata is RealTimeMediaInfo realTimeMediaInfo)
                    {
                        realTimeMediaInfo._height = Convert.ToInt32(sceneWidgetContainer.Layout.height);
                        realTimeMediaInfo.CalcRTVisible();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets the layout's screen size to the new playlist size, derives the four limits, then
    /// rewrites x, y, width and height scaled by the ratios. Each scaled value goes through
    /// Convert.ToInt32, which rounds to the nearest whole number with halves going to the even
    /// neighbour. So 100 * 0.5625 = 56.25 becomes 56, and 2.5 would become 2.
    /// </summary>
    private static void SetXYWH(Layout layout, double offsetw, double offseth, double height, double width)
    {
        layout.screenHeight = height;
        layout.screenWidth = width;
        // The limits use the new screen size together with x, y, width and height rescaled the
        // same way Setxyzwh rescales them below. For example, screenWidth 1080 with width 960 at
        // ratio 0.5625 gives XMax 540.
        layout.XMax =
            Convert.ToInt32(Math.Ceiling((double)layout.screenWidth - Convert.ToInt32(Convert.ToDouble(layout.width) * offsetw)));
        layout.YMax =
            Convert.ToInt32(Math.Ceiling((double)layout.screenHeight - Convert.ToInt32(Convert.ToDouble(layout.height) * offseth)));
        layout.WMax =
            Convert.ToInt32(Math.Ceiling((double)layout.screenWidth - Convert.ToInt32(Convert.ToDouble(layout.x) * offsetw)));
        layout.HMax =
            Convert.ToInt32(Math.Ceiling((double)layout.screenHeight - Convert.ToInt32(Convert.ToDouble(layout.y) * offseth)));
        // The limits must be computed before this call because they read the unscaled x, y, width
        // and height. Once Setxyzwh has run, those fields already hold the scaled values.
        layout.Setxyzwh(
            Convert.ToInt32(Convert.ToDouble(layout.x) * offsetw).ToString().Replace(
                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."),
            Convert.ToInt32(Convert.ToDouble(layout.y) * offseth).ToString().Replace(
                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."),
            Convert.ToInt32(Convert.ToDouble(layout.width) * offsetw).ToString().Replace(
                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."),
            Convert.ToInt32(Convert.ToDouble(layout.height) * offseth).ToString().Replace(
                CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."));
    }
    
    /// <summary>
    /// SetBorderScrollSpeed, and so a save, runs only when SetProperty reports a real change. Code
    /// that must update the panel without saving writes _borderScrollSpeed directly and raises the
    /// notification instead, as RefreshBorder does.
    /// </summary>
    public double BorderScrollSpeed
    {
        get => _borderScrollSpeed;
        set
        {
            if (SetProperty(ref _borderScrollSpeed, value))
            {
                SetBorderScrollSpeed(value);
            }
        }
    }

    /// <summary>
    /// Uses the same changed-only pattern. The double from the panel is rounded to an int when
    /// stored in the model.
    /// </summary>
    public double BorderWidth
    {
        get => _borderWidth;
        set
        {
            if (SetProperty(ref _borderWidth, value))
            {
                SetBorderWidth(value);
            }
        }
    }

    /// <summary>
    /// Changed-only. An empty or null value still reaches SetFirstColor, which stores "#00000000"
    /// as the background colour.
    /// </summary>
    public string FirstBColor
    {
        get => _firstBColor;
        set
        {
            if (SetProperty(ref _firstBColor, value))
            {
                SetFirstColor(value);
            }
        }
    }

    /// <summary>
    /// Changed-only. An empty or null value is stored as "#00000000" in the foreground colour.
    /// </summary>
    public string SecondBColor
    {
        get => _secondBColor;
        set
        {
            if (SetProperty(ref _secondBColor, value))
            {
                SetSecondColor(value);
            }
        }
    }


    /// <summary>
    /// The Mvalue of each item drives SetPropertyBorderType: 0 turns the border off, 1 selects
    /// static and 2 selects pattern.
    /// </summary>
    public ObservableCollection<MemberValue> BorderTypes
    {
        get => _borderTypes;
        set => SetProperty(ref _borderTypes, value);
    }

    /// <summary>
    /// Unlike the value properties, the handler runs on every non-null assignment, even when the
    /// same item is set again. Each run resets the border to that kind's defaults and saves, which
    /// is why RefreshBorder writes _borderTypeSelected directly.
    /// </summary>
    public MemberValue BorderTypeSelected
    {
        get => _borderTypeSelected;
        set
        {
            SetProperty(ref _borderTypeSelected, value);
            if (value != null)
            {
                SetPropertyBorderType(value);
            }
        }
    }

    public ObservableCollection<MemberValue> BorderStyles
    {
        get => _borderStyles;
        set => SetProperty(ref _borderStyles, value);
    }
    /// <summary>
    /// SetBorderStyle is called on every assignment, including null, which it ignores. When
    /// SetPropertyBorderType assigns this, the first static style is applied before the defaults
    /// are written.
    /// </summary>
    public MemberValue BorderStylesSelected
    {
        get => _borderStylesSelected;
        set
        {
            SetProperty(ref _borderStylesSelected, value);
            SetBorderStyle(value);
        }
    }


    public ObservableCollection<MemberValue> PatternStyles
    {
        get => _patternStyles;
        set => SetProperty(ref _patternStyles, value);
    }

    /// <summary>
    /// SetPatternBorder runs on every assignment, and a null value does nothing there.
    /// </summary>
    public MemberValue PatternStylesSelected
    {
        get => _patternStylesSelected;
        set
        {
            SetProperty(ref _patternStylesSelected, value);
            SetPatternBorder(value);
        }
    }

    /// <summary>
    /// RefreshMoveType sets this together with IsAntiClockWise through the backing fields. This
    /// setter only notifies and does not touch the model.
    /// </summary>
    public bool IsClockWise
    {
        get => _isClockWise;
        set => SetProperty(ref _isClockWise, value);
    }

    public bool IsAntiClockWise
    {
        get => _isAntiClockWise;
        set => SetProperty(ref _isAntiClockWise, value);
    }

    /// <summary>
    /// True for the static and pattern kinds, false when the border is off.
    /// </summary>
    public bool IsHasBorder
    {
        get => _isHasBorder;
        set => SetProperty(ref _isHasBorder, value);
    }

    /// <summary>
    /// True only for the static kind, which is the only kind that uses the two colours.
    /// </summary>
    public bool IsHasBorderColor
    {
        get => _isHasBorderColor;
        set => SetProperty(ref _isHasBorderColor, value);
    }

    /// <summary>
    /// Built anew on every get and always executable. The parameter is the direction string read by
    /// OnBorderMoveTypeChange.
    /// </summary>
    public ICommand BorderMoveTypeChangeCommand 
    { 
        get
        {
            return new DelegateCommand<object>(OnBorderMoveTypeChange, arg => { return true; });
        }

    }

    /// <summary>
    /// The parameter "0" selects clockwise. Any other string stores MoveType.BOTTOM_TO_TOP in the
    /// model and shows anticlockwise in the preview. A non-string parameter, or no preview for the
    /// selected container, changes nothing and saves nothing.
    /// </summary>
    private void OnBorderMoveTypeChange(object obj)
    {
        string action = obj as string;
        if (action != null)
        {
            var containerPreview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
            if (containerPreview != null)
            {
                ContainerSelected.Border.Effects.MoveType = (action == "0") ? MoveType.CLOCK_WISE : MoveType.BOTTOM_TO_TOP;
                if(containerPreview != null)
                {
                    containerPreview.SetWidgetBorderDirection((action == "0") ? WingBorderDirection.WingBorderDirectionClockWisie : WingBorderDirection.WingBorderDirectionAntiClockWise);
                };

                SaveData(true);
            }
        }
    }

    /// <summary>
    /// Like the other Set methods, this returns without touching the model or saving when the
    /// preview lookup for the selected container yields null.
    /// </summary>
    private void SetFirstColor(string color)
    {
        var containerPreview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
        if (containerPreview != null)
        {
            // Empty or null input stores "#00000000" in both the model and the preview.
            var value = string.IsNullOrEmpty(color) ? "#00000000" : color;
            ContainerSelected.Border.BackgroundColor = value;
            if(containerPreview != null)
            {
                containerPreview.SetWidgetBorderBackColor(value);
            }
            SaveData(true);
        }
    }
    private void SetSecondColor(string color)
    {
        var containerPreview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
        if (containerPreview != null)
        {
            var value = string.IsNullOrEmpty(color) ? "#00000000" : color;
            ContainerSelected.Border.ForegroundColor = value;
            if(containerPreview != null)
            {
                containerPreview.SetWidgetBorderGraColor(value);
            }

            SaveData(true);
        }
    }
    private void SetBorderWidth(double width)
    {
        var containerPreview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
        if (containerPreview != null)
        {
            // The model keeps the rounded width even when it is 0 or negative, but the preview
            // never gets less than 1. For 0.4 the model gets 0 and the preview gets 1.
            int w = Convert.ToInt32(width);
            ContainerSelected.Border.Width = w;
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderWidth(w < 1 ? 1 : w);
            }

            SaveData(true);
        }
    }

    /// <summary>
    /// Rounds the speed and writes it to the model's effects and to the preview. Unlike the width,
    /// no lower bound is applied.
    /// </summary>
    private void SetBorderScrollSpeed(double scrollSpeed)
    {
        var containerPreview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
        if (containerPreview != null)
        {
            var speed = Convert.ToInt32(scrollSpeed);
            ContainerSelected.Border.Effects.Speed = speed;
            containerPreview.SetWidgetBorderScrollSpeed(speed);

            SaveData(true);
        }
    }

    private void SetPatternBorder(MemberValue patternStylesSelected)
    {
        var containerPreview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
        if (containerPreview != null && patternStylesSelected != null)
        {
            // The width comes from the selected item, or from PatternBorderCatalog by Mvalue when
            // the item's own width is 0 or less. If the catalog has no entry, the non-positive
            // value is kept as is for both the model and the preview.
            int borderWidth = patternStylesSelected.PatternBorderWidth;
            if (borderWidth <= 0 && PatternBorderCatalog.TryGetByMvalue(patternStylesSelected.Mvalue, out var meta))
            {
                borderWidth = meta.BorderWidth;
            }

            // The image path goes to both BorderSource and OriginalBorderSource. Mvalue becomes
            // the border Style, which RefreshBorder later reads back as a pattern when it is above
            // 5.
            ContainerSelected.Border.OriginalBorderSource = patternStylesSelected.ImagePath;
            ContainerSelected.Border.Width = borderWidth;
            ContainerSelected.Border.Style = patternStylesSelected.Mvalue;
            ContainerSelected.Border.BorderSource = patternStylesSelected.ImagePath;
            containerPreview.SetWidgetBorderType(patternStylesSelected.Mvalue, patternStylesSelected.ImagePath);
            containerPreview.SetWidgetBorderWidth(borderWidth);

            SaveData(true);
        }
    }

    /// <summary>
    /// Applies a static style together with the current colour and width properties, so switching
    /// styles keeps the colours already chosen. The preview width is held at 1 or more, while the
    /// model gets the rounded value.
    /// </summary>
    private void SetBorderStyle(MemberValue borderStylesSelected)
    {
        var containerPreview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());
        if (containerPreview != null && borderStylesSelected != null)
        {
            ContainerSelected.Border.BorderSource = borderStylesSelected.ImagePath;
            ContainerSelected.Border.OriginalBorderSource = borderStylesSelected.ImagePath;
            ContainerSelected.Border.Style = borderStylesSelected.Mvalue;
            ContainerSelected.Border.BackgroundColor = FirstBColor;
            ContainerSelected.Border.ForegroundColor = SecondBColor;
            var borderWidth = Convert.ToInt32(BorderWidth);
            ContainerSelected.Border.Width = borderWidth;
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderType(borderStylesSelected.Mvalue, borderStylesSelected.ImagePath);
            }
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderWidth(borderWidth < 1 ? 1 : borderWidth);
            }
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderBackColor(FirstBColor);
            }
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderGraColor(SecondBColor);
            }
            SaveData(true);
        }
    }

    /// <summary>
    /// Only Mvalue 0, 1 and 2 are handled; any other value changes nothing and does not save.
    /// </summary>
    private void SetPropertyBorderType(MemberValue borderTypeSelected)
    {
        var containerPreview = PreviewManager.Instance.GetContainerPreview(this.ContainerSelected?.Uuid.ToString());

        switch (borderTypeSelected.Mvalue)
        {
            //关闭边框
            case 0:
                IsHasBorder = false;
                IsHasBorderColor = false;
                if (containerPreview != null)
                {
                    containerPreview.SetWidgetBorderType(0, string.Empty);
                };
                // Turning the border off clears the width and style and sets the background to
                // "#00000000". The foreground colour is left as it was.
                ContainerSelected.Border.Width = 0;
                ContainerSelected.Border.Style = 0;
                ContainerSelected.Border.BackgroundColor = "#00000000";
                SaveData(true);
                break;
            //静态
            case 1:
                IsHasBorder = true;
                IsHasBorderColor = true;
                // This assignment runs SetBorderStyle, which applies and saves the first style
                // with the current colours. InitBorderStyles then overwrites the width, colours,
                // speed and direction with defaults, and this case saves again.
                BorderStylesSelected = BorderStyles.FirstOrDefault();
                InitBorderStyles(containerPreview);
                SaveData(true);
                break;
            //动态
            case 2:
                IsHasBorder = true;
                IsHasBorderColor = false;
                // This assignment runs SetPatternBorder for the first pattern. If PatternStyles is
                // empty, the selection stays null, so the sources are not set, but the speed and
                // direction defaults and the save still run.
                PatternStylesSelected = PatternStyles.FirstOrDefault();
                if (PatternStylesSelected != null)
                {
                    ContainerSelected.Border.BorderSource = PatternStylesSelected.ImagePath;
                    ContainerSelected.Border.OriginalBorderSource = PatternStylesSelected.ImagePath;
                }
                InitPatternBorder(containerPreview);
                SaveData(true);
                break;
        }
    }

    /// <summary>
    /// Writes the static defaults to the model and the preview. It then sets the backing fields
    /// directly and raises notifications, so the value setters do not re-run their Set methods and
    /// saves. Nothing changes, not even the fields, when no preview exists.
    /// </summary>
    private void InitBorderStyles(ContainerPreview containerPreview)
    {
        if (containerPreview != null)
        {
            //默认1px宽度
            ContainerSelected.Border.Width = 1;
            //静态背景颜色
            ContainerSelected.Border.BackgroundColor = "#FF0000";
            //静态前景颜色
            ContainerSelected.Border.ForegroundColor = "#00FF00";
            //速度
            ContainerSelected.Border.Effects.Speed = 2;
            //方向(顺时针)
            ContainerSelected.Border.Effects.MoveType = MoveType.CLOCK_WISE;
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderWidth(1);
            }
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderBackColor("#FF0000");
            }
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderGraColor("#00FF00");
            }
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderScrollSpeed(2);
            }
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderDirection(WingBorderDirection.WingBorderDirectionClockWisie);
            }

            this._borderWidth = 1;
            this._firstBColor = "#FF0000";
            this._secondBColor = "#00FF00";
            this._borderScrollSpeed = 2;

            RaisePropertyChanged(nameof(BorderWidth));
            RaisePropertyChanged(nameof(FirstBColor));
            RaisePropertyChanged(nameof(SecondBColor));
            RaisePropertyChanged(nameof(BorderScrollSpeed));
            RefreshMoveType();
        }
    }
    /// <summary>
    /// Pattern borders only have a speed and a direction to reset. BorderScrollSpeed is assigned
    /// through its setter: if it was not already 2, SetBorderScrollSpeed writes 2 again and saves;
    /// if it was 2, nothing more happens.
    /// </summary>
    private void InitPatternBorder(ContainerPreview containerPreview)
    {
        if (containerPreview != null)
        {
            //速度
            ContainerSelected.Border.Effects.Speed = 2;
            //方向(顺时针)
            ContainerSelected.Border.Effects.MoveType = MoveType.CLOCK_WISE;
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderScrollSpeed(2);
            }
            if (containerPreview != null)
            {
                containerPreview.SetWidgetBorderDirection(WingBorderDirection.WingBorderDirectionClockWisie);
            }

            BorderScrollSpeed = 2;
            RaisePropertyChanged(nameof(SecondBColor));
            RefreshMoveType();
        }
    }

    /// <summary>
    /// Loads the selected container's border into the panel without writing anything back.
    /// Selections and values go to backing fields and are then announced, so no setter's Set method
    /// or save runs. Style 0 maps to off, 1 to 5 to static, and above 5 to pattern. A negative
    /// Style matches no branch, and only BorderTypeSelected is announced again. For Style 3, the
    /// static kind and the BorderStyles item with Mvalue 3 are chosen, or null if no item matches.
    /// </summary>
    private void RefreshBorder()
    {
        if (ContainerSelected != null)
        {
            if (ContainerSelected.Border.Style == 0)
            {
                _borderTypeSelected = BorderTypes.FirstOrDefault(x => x.Mvalue == 0);
                IsHasBorder = false;
                IsHasBorderColor = false;
            }
            //静态
            else if (ContainerSelected.Border.Style > 0 && ContainerSelected.Border.Style <= 5)
            {
                _borderTypeSelected = BorderTypes.FirstOrDefault(x => x.Mvalue == 1);
                _borderStylesSelected = BorderStyles.FirstOrDefault(x => x.Mvalue == ContainerSelected.Border.Style);
                RaisePropertyChanged(nameof(BorderStylesSelected));
                IsHasBorder = true;
                IsHasBorderColor = true;

                this._borderScrollSpeed = Convert.ToDouble(ContainerSelected?.Border.Effects?.Speed);
                RaisePropertyChanged(nameof(BorderScrollSpeed));

                this._borderWidth = Convert.ToDouble(ContainerSelected?.Border.Width);
                RaisePropertyChanged(nameof(BorderWidth));

                this._firstBColor = ContainerSelected.Border.BackgroundColor;
                this._secondBColor = ContainerSelected.Border.ForegroundColor;
                RaisePropertyChanged(nameof(FirstBColor));
                RaisePropertyChanged(nameof(SecondBColor));
                this._borderWidth = Convert.ToDouble(ContainerSelected?.Border.Width);
                RaisePropertyChanged(nameof(BorderWidth));
                RefreshMoveType();
            }
            //动态
            else if (ContainerSelected.Border.Style > 5)
            {
                _borderTypeSelected = BorderTypes.FirstOrDefault(x => x.Mvalue == 2);
                // Picks the PatternStyles item whose Mvalue equals the stored Style, or null when
                // there is no match.
                _patternStylesSelected = PatternStyles.FirstOrDefault(x => x.Mvalue == ContainerSelected.Border.Style);
                RaisePropertyChanged(nameof(PatternStylesSelected));
                IsHasBorder = true;
                IsHasBorderColor = false;

                this._borderScrollSpeed = Convert.ToDouble(ContainerSelected?.Border.Effects?.Speed);
                RaisePropertyChanged(nameof(BorderScrollSpeed));
                RefreshMoveType();
            }

            RaisePropertyChanged(nameof(BorderTypeSelected));
        }
    }

    /// <summary>
    /// Any MoveType other than CLOCK_WISE, including a missing Effects, shows as anticlockwise.
    /// Both flags are always written as opposites and both are announced.
    /// </summary>
    private void RefreshMoveType()
    {
        if (ContainerSelected != null)
        {
            if (ContainerSelected.Border.Effects?.MoveType == MoveType.CLOCK_WISE)
            {
                this._isClockWise = true;
                this._isAntiClockWise = false;
                RaisePropertyChanged(nameof(IsClockWise));
                RaisePropertyChanged(nameof(IsAntiClockWise));
            }
            else
            {
                this._isClockWise = false;
                this._isAntiClockWise = true;
                RaisePropertyChanged(nameof(IsClockWise));
                RaisePropertyChanged(nameof(IsAntiClockWise));
            }
        }
    }

    #region AI美化
    /// <summary>
    /// A settable callback that takes a string and returns a task yielding a WidgetMediaStore. It
    /// stays null until something assigns it.
    /// </summary>
    public Func<string, Task<WidgetMediaStore>> ImportFileAction { get; set; }
    #endregion
}
