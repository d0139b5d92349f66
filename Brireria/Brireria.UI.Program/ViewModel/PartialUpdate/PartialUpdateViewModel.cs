/*
 * Lists the partial-update files on the device currently selected in the program module and lets
 * the user tick them. The constructor points the shared PartialUpdateService at that device,
 * requests the file names, and posts the work of adding them to the UI dispatcher. Because of
 * this, Items fills after construction returns, and GetCheckedCount counts the ticked rows.
 */
using System.Collections.ObjectModel;
using BLL.Program;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Models;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.JTTraffic;

namespace Brireria.UI.Program.ViewModel.PartialUpdate
{
    /// <summary>
    /// 局部更新：列出节目模块所选设备上的局部更新文件，勾选要更新的项
    /// </summary>
    public class PartialUpdateViewModel : ViewModelBase
    {
        public PartialUpdateViewModel()
        {
            // 节目模块当前选中的设备
            var device = NormalSingleton<PlayListService>.Instance.DeviceModel;
            if (device == null)
            {
                // 没有设备时不列出（单例里仍是上一台设备）
                return;
            }
            PartialUpdateService.Instance.SetDeviceModel(device);
            PartialUpdateService.Instance.GetPartialUpdate(result =>
            {
                // A failed request, a null result or missing file names all give an empty array,
                // so nothing is added and nothing throws.
                var names = result?.Data?.IsSuccess == true ? result.Data.FileNames ?? Array.Empty<string>() : Array.Empty<string>();
                // Items is changed only inside UiDispatcherProvider.Post, so rows are added on the
                // dispatcher rather than on the callback's thread.
                UiDispatcherProvider.Post(() =>
                {
                    foreach (var name in names)
                    {
                        Items.Add(new PartialUpdateItem { Name = name });
                    }
                });
            });
        }

        public ObservableCollection<PartialUpdateItem> Items { get; } = new ObservableCollection<PartialUpdateItem>();

        /// <summary>
        /// Counts the ticked rows at the moment of the call; rows still waiting in the posted
        /// callback are not counted.
        /// </summary>
        public int GetCheckedCount() => Items.Count(i => i.IsChecked);
    }

    public class PartialUpdateItem : ViewModelBase
    {
        private bool _isChecked;

        public string Name { get; set; } = string.Empty;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
