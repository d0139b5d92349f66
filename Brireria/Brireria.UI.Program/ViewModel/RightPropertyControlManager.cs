/*
 * Hands out the property panel for a widget, creating one UserControl per panel key on first use
 * and caching it in _controls. PanelKey maps the widget's Type to a key: both text types share one
 * key, and office widgets are split by OfficeType. CreateControl builds the view with its view
 * model for that key. On each fetch the cached view model gets IsJt and the real-time check, then
 * SelectWidget, which reloads the panel from the new widget, and finally the caller's
 * setTextAction. Types that do not parse or have no panel get null.
 */
using System.Windows.Controls;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.UI.Program.View.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty;
using Brireria.UI.Program.ViewModel.RightProperty.ColorText;
using Brireria.UI.Program.ViewModel.RightProperty.DataBase;
using Brireria.UI.Program.ViewModel.RightProperty.DigitalClock;
using Brireria.UI.Program.ViewModel.RightProperty.Office;
using Brireria.UI.Program.ViewModel.RightProperty.Table;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Brireria.UI.Program.ViewModel.RightProperty.Weather;

namespace Brireria.UI.Program.ViewModel;

/// <summary>
/// 编辑器右侧的组件属性面板：按组件类型每类建一个面板（视图 + 面板视图模型）并复用。
/// 取面板时把组件交给面板；面板保存后做节目实时检查。没有面板的类型返回 null（右侧清空）。
/// </summary>
public class RightPropertyControlManager : NormalSingleton<RightPropertyControlManager>
{
    /// <summary>
    /// Keyed by PanelKey; entries are only added, so each key keeps one panel instance for the
    /// singleton's lifetime.
    /// </summary>
    private readonly Dictionary<string, UserControl> _controls = new Dictionary<string, UserControl>();

    /// <summary>
    /// 取组件的属性面板，面板的 DataContext 为 WidgetPropertyBaseViewModel，其 SelectWidget 已是该组件
    /// </summary>
    /// <param name="widget">组件</param>
    /// <param name="programRealTimeCheck">面板保存后的节目实时检查</param>
    /// <param name="isJt">是否 JT 节目</param>
    /// <param name="setTextAction">交给编辑器设置面板（文本面板的文字编辑）</param>
    public UserControl? GetOrCreatePropertyControl(WidgetData widget, Action programRealTimeCheck, bool isJt,
        Action<WidgetPropertyBaseViewModel>? setTextAction = null)
    {
        // A null key means the type has no panel, so the caller gets null and the right side is
        // cleared.
        var key = PanelKey(widget);
        if (key == null)
        {
            return null;
        }

        // On a cache miss the panel is built once and stored under its key.
        if (!_controls.TryGetValue(key, out var control))
        {
            control = CreateControl(key);
            _controls[key] = control;
        }

        // The cast relies on every view model built by CreateControl deriving from
        // WidgetPropertyBaseViewModel.
        var viewModel = (WidgetPropertyBaseViewModel)control.DataContext;
        viewModel.IsJt = isJt;
        viewModel.ProgramRealTimeCheckAction = programRealTimeCheck;
        // Set after IsJt and the check action, so the load hook run by the SelectWidget setter
        // already sees both.
        viewModel.SelectWidget = widget;
        // Runs after the widget is loaded, so the caller can wire actions such as EditTextAction
        // on a view model that already shows this widget.
        setTextAction?.Invoke(viewModel);
        return control;
    }

    // 文档组件按文档类型分面板
    private static string? PanelKey(WidgetData widget)
    {
        // A Type string that is not a MediaTypeEnum value yields no key.
        if (!Enum.TryParse<MediaTypeEnum>(widget.Type, out var type))
        {
            return null;
        }
        // Example: RICH_TEXT maps to "ARCH_TEXT", and TABLE maps to "TABLE"; an OfficeControl
        // whose OfficeType formats as Word maps to "OfficeControl.Word"; an OfficeControl with no
        // OfficeData metadata maps to null.
        return type switch
        {
            MediaTypeEnum.RICH_TEXT or MediaTypeEnum.ARCH_TEXT => nameof(MediaTypeEnum.ARCH_TEXT),
            MediaTypeEnum.COLORFUL_TEXT or MediaTypeEnum.DATABASE or MediaTypeEnum.DIGITAL_CLOCK or MediaTypeEnum.TABLE
                or MediaTypeEnum.SIMPLE_WEATHER => type.ToString(),
            MediaTypeEnum.OfficeControl when widget.GetMetadata<OfficeData>() is { } office => $"{type}.{office.OfficeType}",
            _ => null,
        };
    }

    /// <summary>
    /// Office keys not listed here, such as other OfficeType values, fall to the default arm and
    /// get the generic office panel.
    /// </summary>
    private static UserControl CreateControl(string key) => key switch
    {
        nameof(MediaTypeEnum.ARCH_TEXT) => new TextPropertyControl { DataContext = new TextPropertyBaseViewModel() },
        nameof(MediaTypeEnum.COLORFUL_TEXT) => new ColorTextPropertyControl { DataContext = new ColorTextPropertyControlViewModel() },
        nameof(MediaTypeEnum.DATABASE) => new DataBasePropertyControl { DataContext = new DataBasePropertyControlViewModel() },
        nameof(MediaTypeEnum.TABLE) => new TablePropertyControl { DataContext = new TablePropertyControlViewModel() },
        nameof(MediaTypeEnum.SIMPLE_WEATHER) => new WeatherPropertyControl { DataContext = new WeatherPropertyControlViewModel() },
        nameof(MediaTypeEnum.DIGITAL_CLOCK) => new DigitalClockPropertyControl { DataContext = new DigitalClockPropertBaseViewModel() },
        "OfficeControl.Word" => new OfficePropertyControl { DataContext = new WordPropertyControlViewModel() },
        "OfficeControl.Excel" => new OfficePropertyControl { DataContext = new ExcelPropertyControlViewModel() },
        "OfficeControl.Pdf" => new OfficePropertyControl { DataContext = new PdfPropertyControlViewModel() },
        _ => new OfficePropertyControl { DataContext = new OfficePropertyControlViewModel() },
    };
}
