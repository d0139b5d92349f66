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
    }

    public override void OnPageShow()
    {
        ProgramList.ItemsSource = NormalSingleton<PlayListService>.Instance.GetPlayListDatas();
    }
}
