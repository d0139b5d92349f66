/*
 * Edits the selected scene's audio list and page settings for a playlist editor, using the
 * PlayListEditViewModel taken from DataContext. Importing MP3s copies each file into the audio
 * folder under a name built from its MD5, and the list is capped at five items. Durations are then
 * measured on a background task and written back on the UI thread. After that the page duration is
 * recalculated and the view model saves. Deleting, play-policy buttons, duration edits and page
 * clicks change the same scene data and save through the view model, while fold page type changes
 * must first be accepted by the view model.
 */
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Common.Component.Buttons;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Config;
using MessageBox = System.Windows.MessageBox;


namespace Brireria.UI.Program.Controls
{
    public partial class WidContainerSettingControl : UserControl
    {
        /// <summary>
        /// Static, so one dialog is shared by every instance and its InitialDirectory carries the
        /// last used folder from one import to the next.
        /// </summary>
        private static System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
        /// <summary>
        /// Registered with a default of true so bindings on IsEnable start out enabled.
        /// </summary>
        public static readonly DependencyProperty IsEnableProperty = DependencyProperty.Register("IsEnable",
            typeof(bool), typeof(WidContainerSettingControl),
            new PropertyMetadata(true));

        public bool IsEnable
        {
            get { return (bool)GetValue(IsEnableProperty); }
            set { SetValue(IsEnableProperty, value); }
        }

        /// <summary>
        /// Stays null until UserControl_Loaded or TryPreviewFoldPageTypeItemChange fills it from
        /// DataContext, which is why the handlers null-check it.
        /// </summary>
        private PlayListEditViewModel _vm;

        public WidContainerSettingControl()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var audioData = _vm?.SelectedSceneListItem?.Page.Border.AudioListData;
            // Starts from the items already in the list, so with 3 present and 4 files picked only
            // 2 are added before the limit of 5 stops the loop.
            int count = audioData == null ? 0 : audioData.audioList.Count();
            // 如果保存文件夹不存在，则默认路径为桌面
            if (string.IsNullOrWhiteSpace(openFileDialog.InitialDirectory)
                || !Directory.Exists(openFileDialog.InitialDirectory))
            {
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // Clearing FileName keeps an earlier selection from being filled in again when the
            // dialog opens.
            openFileDialog.FileName = "";
            openFileDialog.FilterIndex = 1;
            openFileDialog.Multiselect = true;
            openFileDialog.Filter = "MP3 |*.mp3";

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                int successCount = 0;
                // 保存最后一个文件夹
                openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                foreach (string fileName in openFileDialog.FileNames)
                {
                    // Checked before each file, so the loop stops at the limit and any remaining
                    // selected files are not imported.
                    if (count == 5)
                        break;
                    try
                    {
                        AudioDetail newItem = new AudioDetail();
                        newItem.name = Path.GetFileNameWithoutExtension(fileName);//名字
                        // 文件路径
                        string md5 = FileManager.GetMD5WithFilePath(fileName, true);
                        string extension = Path.GetExtension(fileName);
                        // 获取文件的指定文件夹路径
                        string tempFile = CommonFolderHelper.GetAudioPath(md5 + extension, "");
                        // The copy is named by content hash plus extension, so identical audio
                        // imported twice maps to the same stored file. dataSource keeps only that
                        // name, and originalDataSource keeps the full path that is later read for
                        // the duration.
                        FileManager.CopyFile(fileName, tempFile);
                        newItem.dataSource = md5 + extension; //插播文件
                        newItem.originalDataSource = tempFile; //插播文件

                        audioData?.audioList.Add(newItem); //添加音频到当前场景

                        count++;
                        successCount++;
                        if (count == 5)
                            btn_add.IsEnabled = false; //禁用添加按钮
                    }
                    catch (Exception ex)
                    {
                        // A failing file is logged and skipped, and count is not increased, so a
                        // later file can still take its place under the limit.
                        NLogHelper.LogError("导入音频", ex);
                    }

                    // Runs after each attempt, whether it succeeded or not.
                    btn_delete.IsEnabled = true;
                }

                // Tracking is sent only when at least one file was imported and the playlist has a
                // non-blank name.
                if (successCount > 0)
                {
                    if (!string.IsNullOrWhiteSpace(_vm?.PlayListModel?.Name))
                    {
                        ProgramEditTrackingHelper.Track(
                            MediaTypeManagerOperationType.PlayListImportMusic,
                            _vm.PlayListModel.Name,
                            _vm.SelectedSceneListItem?.Page?.Name ?? string.Empty);
                    }
                }

                // Reading durations with ffmpeg is slow, so it runs off the UI thread over a
                // ToList snapshot of the list.
                TaskAsyncHelper.RunAsync(() =>
                {
                    AudioHelper audioHelper = new AudioHelper();
                    // Entries are keyed as "Index-name", for example Index 2 and name "intro" give
                    // "2-intro". The items are found again by this key on the UI thread instead of
                    // being touched from the background.
                    var entries = new List<(string WaferName, int Duration)>();
                    foreach (var detail in _vm?.SelectedSceneListItem?.Page.Border.AudioListData.audioList.ToList() ?? new List<AudioDetail>())
                    {
                        // The measured duration is converted to milliseconds before it is stored.
                        entries.Add(($"{detail.Index}-{detail.name}", audioHelper.GetMP3DurationByffmpeg(detail.originalDataSource).ConverteToMillSecond()));
                    }

                    // 在UI线程上执行数据修改
                    Dispatcher.InvokeAsync(() =>
                    {
                        foreach (var entry in entries)
                        {
                            // FirstOrDefault takes the first item whose key matches. An item no
                            // longer in the list is simply skipped.
                            var find = _vm?.SelectedSceneListItem?.Page.Border.AudioListData.audioList.FirstOrDefault(x => entry.WaferName == $"{x.Index}-{x.name}");
                            if (find != null)
                            {
                                find.duration = entry.Duration;
                            }
                        }

                        // Order matters: item durations are set first, then the list total, then
                        // the page duration, and only then the save.
                        audioData?.SetDurationTime();
                        if (_vm?.SelectedSceneListItem != null)
                        {
                            Core.Program.Utils.RecalculatePageDurationCalcOnly(_vm.SelectedSceneListItem,
                                _vm.ProgramType.IsJtProgram());
                        }
                        _vm?.SaveData();
                    });

                    // 在异步操作完成后保存数据
                    _vm?.SaveData();
                });
                // Renumbers on the UI thread right after the background task is started.
                UpdateIndex();
            }
        }

        /// <summary>
        /// 更新序号
        /// </summary>
        private void UpdateIndex()
        {
            // Assigns 1-based Index values in list order; after the second of three items is
            // removed, the remaining two become 1 and 2.
            var audioData = _vm?.SelectedSceneListItem?.Page.Border.AudioListData;
            if (audioData == null)
                return;
            var index = 1;
            foreach (var audioPlayData in audioData.audioList)
            {
                audioPlayData.Index = index++;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a view model or a selected scene there is nothing to show, so setup stops
            // here.
            _vm = DataContext as PlayListEditViewModel;
            if (_vm == null)
                return;

            if (_vm.SelectedSceneListItem == null)
                return;

            // A list already full at load starts with the add button disabled.
            if (_vm.SelectedSceneListItem.Page.Border.AudioListData.audioList.Count == 5)
                btn_add.IsEnabled = false;
            AudioListData audioData = _vm.SelectedSceneListItem.Page.Border.AudioListData;
            // Renumbering, totalling and page recalculation are done on load so the shown
            // durations match the stored list.
            UpdateIndex();
            audioData.SetDurationTime();
            Core.Program.Utils.RecalculatePageDurationCalcOnly(_vm.SelectedSceneListItem,
                _vm.ProgramType.IsJtProgram());
        }

        private void FoldPageTypeComboBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the click handled cancels the ComboBox selection when the view model refuses
            // the change.
            if (!TryPreviewFoldPageTypeItemChange(sender))
            {
                e.Handled = true;
            }
        }

        private void FoldPageTypeComboBoxItem_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter and Space select an item from the keyboard; other keys pass through
            // untouched.
            if (e.Key != Key.Enter && e.Key != Key.Space)
            {
                return;
            }

            if (!TryPreviewFoldPageTypeItemChange(sender))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns true to let the default selection go ahead. That happens for a non-item sender,
        /// a missing view model or ComboBox, an index that isn't found, or the index already
        /// selected.
        /// </summary>
        private bool TryPreviewFoldPageTypeItemChange(object sender)
        {
            if (sender is not ComboBoxItem item)
            {
                return true;
            }

            // Takes the view model lazily in case this runs before UserControl_Loaded.
            _vm ??= DataContext as PlayListEditViewModel;
            if (_vm == null || FoldPageTypeComboBox == null)
            {
                return true;
            }

            // IndexOf gives -1 for an item not in the ComboBox, which falls through as allowed.
            int nextIndex = FoldPageTypeComboBox.Items.IndexOf(item);
            if (nextIndex < 0 || nextIndex == _vm.SelectedFoldPageTypeIndex)
            {
                return true;
            }

            // true=继续默认选择；false=已拦截并由VM按规则回退/提示。
            return _vm.TryRequestFoldPageTypeByIndex(nextIndex);
        }

        /// <summary>
        /// 单独删除音频
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_delete_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the audio row it belongs to.
            AudioDetail detail = (AudioDetail)((sender as Button)?.DataContext);

            if (detail == null)
                return;

            // The removal runs inside ConfirmCallback, so nothing changes unless the user confirms
            // the dialog.
            DialogWindow dialogWindow = new DialogWindow(true);
            DialogBoxViewModel vm = dialogWindow.DataContext as DialogBoxViewModel;
            if (vm == null)
                return;
            vm.SetDialogType(DialogType.Question);
            // The quoted item name fills the localized template; a missing resource gives an empty
            // template.
            vm.Content = string.Format(ResourceDictionaryManager.GetResource("PlayList_Delete") ?? "",
                "\"" + detail?.name + "\"");
            vm.TipsVisibility = Visibility.Visible;
            vm.ConfirmCallback = () =>
            {
                AudioListData audioData = _vm?.SelectedSceneListItem?.Page.Border.AudioListData;
                audioData?.audioList.Remove(detail);
                // After a removal the list is below five, so adding is possible again.
                btn_add.IsEnabled = true;
                // Once the list is empty the delete button is disabled.
                if (audioData.audioList.Count == 0)
                {
                    btn_delete.IsEnabled = false;
                    audioData.audioList.Clear();
                }

                audioData.SetDurationTime();
                if (_vm?.SelectedSceneListItem != null)
                {
                    Core.Program.Utils.RecalculatePageDurationCalcOnly(_vm.SelectedSceneListItem,
                        _vm.ProgramType.IsJtProgram());
                }

                // Renumbers and saves after the totals are recalculated, so the saved indices have
                // no gaps.
                UpdateIndex();
                _vm.SaveData();
            };

            dialogWindow.ShowDialog();
        }

        /// <summary>
        /// 顺序播放
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Order_Click(object sender, RoutedEventArgs e)
        {
            if (_vm?.SelectedSceneListItem != null && _vm.SelectedSceneListItem.Page != null &&
                _vm.SelectedSceneListItem.Page.Border != null)
            {
                // Sets the play policy to "ORDER" and saves at once; Random_Click does the same
                // with "RANDOM".
                _vm.SelectedSceneListItem.Page.Border.AudioListData.playPolicy = "ORDER";
                _vm.SaveData();
            }
        }

        /// <summary>
        /// 随机播放
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Random_Click(object sender, RoutedEventArgs e)
        {
            if (_vm?.SelectedSceneListItem != null && _vm.SelectedSceneListItem.Page != null &&
                _vm.SelectedSceneListItem.Page.Border != null)
            {
                _vm.SelectedSceneListItem.Page.Border.AudioListData.playPolicy = "RANDOM";
                _vm.SaveData();
            }
        }

        /// <summary>
        /// 页面时长改完：交给编辑页的 DurationChangedCommand
        /// </summary>
        private void duration_LostFocus(object sender, RoutedEventArgs e) => _vm?.DurationChangedCommand.Execute(sender);

        /// <summary>
        /// 页面条自己改的选中（方向键、拖动、点条目边缘、被拒的切页）退回画布当前页：切页只走 SelectPageAsync
        /// </summary>
        private void pageList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
            ((ListBox)sender).GetBindingExpression(ListBox.SelectedItemProperty)?.UpdateTarget();

        private void durationSet_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null || _vm.SelectedSceneListItem == null)
                return;
            // A change of duration setting recalculates the page duration before saving.
            Core.Program.Utils.RecalculatePageDurationCalcOnly(_vm.SelectedSceneListItem,
                _vm.ProgramType.IsJtProgram());
            _vm.SaveData();
        }

        /// <summary>
        /// async void, so every exception is caught and logged here; otherwise it would escape to
        /// the dispatcher.
        /// </summary>
        private async void border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if ((sender as System.Windows.Controls.Border)?.DataContext is not PageInfo vm || _vm == null)
                {
                    return;
                }

                // A missing WidContainerSettingControlViewModel counts as not selected.
                // ConfigureAwait(true) resumes on the UI thread before e is touched.
                bool selected = await (_vm.WidContainerSettingControlViewModel?.SelectPageAsync(vm) ?? Task.FromResult(false)).ConfigureAwait(true);
                if (!selected)
                {
                    return;
                }

                // The click is marked handled only when the page switch succeeded.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.编辑页, "HTML 编辑器页面切换门禁失败", ex);
            }
        }
    }
}
