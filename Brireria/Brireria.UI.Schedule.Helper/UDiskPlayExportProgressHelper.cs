/*
 * Chooses the progress window's text and value for a USB-drive play export. InitialStaticText
 * starts on the transcoding text when preprocessing is needed, and on the export text otherwise.
 * Apply then switches the text for each reported status: Transcoding shows the transcoding text,
 * and any other status except Failed shows the export text. Failed shows an error result box and
 * leaves the window untouched.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;

namespace Brireria.UI.Schedule.Helper;

/// <summary>
/// U 盘播放导出的进度窗文字与进度：需要预处理（转码等）时先显示转码阶段，再显示导出阶段
/// </summary>
public class UDiskPlayExportProgressHelper
{
    private readonly bool _needsPreprocess;

    public UDiskPlayExportProgressHelper(bool needsPreprocess)
    {
        _needsPreprocess = needsPreprocess;
    }

    /// <summary>
    /// 判断是否需要预处理时显示
    /// </summary>
    public static string PreparingStaticText => ResourceDictionaryManager.GetResource("UDiskPlay_Preparing");

    public string InitialStaticText => ResourceDictionaryManager.GetResource(_needsPreprocess ? "UDiskPlay_Transcoding" : "Program_Export_Running");

    /// <summary>
    /// 在 UI 线程上显示导出报来的阶段与进度（各阶段 0–100）；失败时提示原因
    /// </summary>
    public void Apply(ProgressWindow progressWindow, ProgressStatus status, int progress, string errorMsg)
    {
        if (status == ProgressStatus.Failed)
        {
            // An empty or null errorMsg falls back to the generic export-failed text.
            ResultBox.Instance.ShowResult(string.IsNullOrEmpty(errorMsg) ? ResourceDictionaryManager.GetResource("Program_Export_Failed") : errorMsg,
                ResultType.Error);
            return;
        }

        progressWindow.StaticText = ResourceDictionaryManager.GetResource(status == ProgressStatus.Transcoding ? "UDiskPlay_Transcoding" : "Program_Export_Running");
        // The value is taken as reported, so a new stage that starts again from 0 moves the bar
        // back.
        progressWindow.ProgressValue = progress;
    }
}
