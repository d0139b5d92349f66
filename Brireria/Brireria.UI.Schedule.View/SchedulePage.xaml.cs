/*
 * Wires the schedule list to the week grid: a schedule opened from the list is loaded through
 * LoadSchedule. A rename is copied onto the open schedule only when the Uuid matches. Each time
 * the page is shown, the program list is reloaded from PlayListService.
 */
using BLL.Program;
using Brireria.Base.FrameRouter.Views;
using Brireria.Base.Utils.Models;

namespace Brireria.UI.Schedule.View;

/// <summary>
/// 排期模块：左边排期列表，中间周历，右边可拖入的节目。列表选中的排期在周历中打开。
/// </summary>
public partial class SchedulePage : RouterPage
{
    public SchedulePage()
    {
        InitializeComponent();
        ScheduleList.ViewModel.LoadEditPageAction = EditArea.LoadSchedule;
        // 周历里打开的排期随列表改名，否则周历下次保存大小时写回旧名
        ScheduleList.ViewModel.RenameScheduleNameAction = (uuid, name) =>
        {
            if (EditArea.ViewModel.Schedule?.Uuid == uuid)
                EditArea.ViewModel.Schedule.Name = name;
        };
    }

    public override void OnPageShow()
    {
        ProgramList.ItemsSource = NormalSingleton<PlayListService>.Instance.GetPlayListDatas();
    }
}
