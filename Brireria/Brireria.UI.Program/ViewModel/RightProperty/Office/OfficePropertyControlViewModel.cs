/*
 * Property panel for document widgets. It lists the page images made from the document and can
 * regenerate them at the widget's current size. ReloadOfficePictureList sets IsConverting while
 * OfficeToImageGroupHelper runs. On success it refreshes ImagePaths and saves the widget; a
 * cancellation stays silent and other failures are logged.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper.Office;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.UI.Program.Helper;

namespace Brireria.UI.Program.ViewModel.RightProperty.Office;

/// <summary>
/// 文档组件（Word、Excel、PDF）的属性面板：文档转成的页面图片，窗口大小变了重新生成
/// </summary>
public class OfficePropertyControlViewModel : WidgetPropertyBaseViewModel
{
    private bool _isConverting;

    /// <summary>
    /// 文档转出的页面图片
    /// </summary>
    public List<string> ImagePaths => SelectWidget?.GetMetadata<OfficeData>()?.ImagePaths ?? new List<string>();

    /// <summary>
    /// 正在生成页面图片
    /// </summary>
    public bool IsConverting
    {
        get => _isConverting;
        set => SetProperty(ref _isConverting, value);
    }

    /// <summary>
    /// 按组件现在的大小重新生成页面图片，完成后保存
    /// </summary>
    public void ReloadOfficePictureList()
    {
        var widget = SelectWidget;
        // Widgets without OfficeData metadata are left alone, and IsConverting stays false.
        if (widget?.GetMetadata<OfficeData>() == null)
        {
            return;
        }
        IsConverting = true;
        OfficeToImageGroupHelper.OfficeToImageGroup(widget, code =>
        {
            // The busy flag is cleared for every result code before the code is checked, so it
            // also ends after a failure or a cancellation.
            IsConverting = false;
            if (code == OfficeHelperResultCode.Success)
            {
                RaisePropertyChanged(nameof(ImagePaths));
                SaveWidgetData();
            }
            else if (code != OfficeHelperResultCode.Cancelled)
            {
                NLogHelper.LogWarn(LogModuleType.Program, $"文档重新生成页面图片失败 widget={widget.Uuid} code={code}");
            }
        });
    }

    protected override void OnSetWidgetData(WidgetData? widgetData)
    {
        // ImagePaths is computed from the selected widget, so a new widget only needs a
        // notification for the list to be read again.
        RaisePropertyChanged(nameof(ImagePaths));
    }
}
