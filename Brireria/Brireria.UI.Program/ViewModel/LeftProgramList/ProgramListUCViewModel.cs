/*
 * Wraps the local program list and, for traffic-screen (JT) programs, exposes the selected
 * program's program number. The number is read from and written to the stored play-list data
 * fetched by the selected item's Uuid. A selection change in the inner list re-raises
 * SelectedJtProgramId so bindings read it again.
 */
using BLL.Program;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Models;

namespace Brireria.UI.Program.ViewModel.LeftProgramList;

/// <summary>
/// 节目模块左侧：本地节目列表；交通屏（JT）节目另可选节目号
/// </summary>
public class ProgramListUCViewModel : ViewModelBase
{
    public ProgramListUCViewModel(bool isJT)
    {
        IsJT = isJT;
        LocalProgramListUCDataContext = new LocalProgramListUCViewModel(isJT);
        LocalProgramListUCDataContext.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LocalProgramListUCViewModel.SelectedPlayList))
                RaisePropertyChanged(nameof(SelectedJtProgramId));
        };
    }

    /// <summary>
    /// Looked up again on every access; null when not JT, when nothing is selected, or when the
    /// stored data is not JtPlayListData.
    /// </summary>
    private JtPlayListData SelectedJtPlayList => IsJT && LocalProgramListUCDataContext.SelectedPlayList is { } model
        ? NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(model.Uuid) as JtPlayListData
        : null;

    public bool IsJT { get; }

    public LocalProgramListUCViewModel LocalProgramListUCDataContext { get; }

    /// <summary>
    /// 节目号改变后通知编辑页
    /// </summary>
    public Action<int> SelectJtProgramIdChangeAction { get; set; }

    /// <summary>
    /// 所选 JT 节目的节目号：写入数据库后交给编辑页
    /// </summary>
    public int SelectedJtProgramId
    {
        // Reads as 1 when there is no JT play list to read from.
        get => SelectedJtPlayList?.JTProgramId ?? 1;
        set
        {
            if (SelectedJtPlayList is not { } data)
                return;
            data.JTProgramId = value;
            // The edit page is told only when the database update succeeds, but the change
            // notification below is raised in both cases.
            if (NormalSingleton<PlayListService>.Instance.UpdatePlayList(data))
                SelectJtProgramIdChangeAction?.Invoke(value);
            RaisePropertyChanged();
        }
    }
}
