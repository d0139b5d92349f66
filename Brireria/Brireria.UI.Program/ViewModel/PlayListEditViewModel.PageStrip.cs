/*
 * Connects the page strip to the editor: saving before a page switch, putting a chosen page on the
 * canvas, inserting newly added pages, stopping media and marking the selected page. The in-memory
 * PlayListModel.SceneItems and the stored play list fetched through PlayListService are kept in
 * step. When the strip refers to a page the model lacks, the stored scene is copied into the model
 * at a matching or clamped index.
 */
using System.Threading;
using System.Threading.Tasks;
using BLL.Program;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;

namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    /// 页面条（WidContainerSettingControlViewModel）回调到编辑器的成员
    /// </summary>
    public partial class PlayListEditViewModel
    {
        /// <summary>
        /// 页面条选中的页（与 SelectedSceneListItem 同一个值）
        /// </summary>
        public SceneData SelectSceneData
        {
            get => SelectedSceneListItem;
            set => SelectedSceneListItem = value;
        }

        /// <summary>
        /// 切页前先写回 HTML 编辑器，再保存当前页；节目已不在库里或已取消时返回 false
        /// </summary>
        public async Task<bool> SaveData(bool checkCurrentPage, bool recalculatePageDuration, CancellationToken cancellationToken)
        {
            // The HTML editor is flushed first so the page save below includes its content; a
            // failed flush or a cancellation skips saving entirely. ConfigureAwait(true) resumes
            // on the captured context.
            if (!await EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.SwitchPage, cancellationToken).ConfigureAwait(true)
                || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            SaveData(checkCurrentPage, recalculatePageDuration);
            // The result reports whether the program still exists in the store after saving, not
            // whether the save itself succeeded.
            return playListModel != null && NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid) != null;
        }

        /// <summary>
        /// 切页前关掉画布上正在播放的视频与音乐：销毁当前页的预览，新页由 InitSceneData 重建
        /// </summary>
        private void VoiceClosedUnifiedHandler()
        {
            PreviewManager.Instance.DisposeAll();
        }

        /// <summary>
        /// 删页前停下画布上正在播放的视频与音乐；当前页随即重建（删的是当前页时，页面条接着切到别的页）
        /// </summary>
        private void StopMediaPlayAction()
        {
            VoiceClosedUnifiedHandler();
            if (SelectedSceneListItem != null)
            {
                InitSceneData(SelectedSceneListItem);
            }
        }

        /// <summary>
        /// 页面条切到 page：把节目里对应的页放到画布上；节目里还没有（复制出的页）时从库里取来插到库里的位置
        /// </summary>
        private void PlaySceneDataFromPage(PageInfo page)
        {
            // Pages are matched by Uuid here, while InsertNewScene matches them by PageId.
            var scene = PlayListModel?.SceneItems.FirstOrDefault(item => item.Uuid == page.Uuid);
            if (scene == null && PlayListModel != null)
            {
                var storedScenes = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(PlayListModel.Uuid)?.SceneItems.ToList();
                var position = storedScenes?.FindIndex(item => item.Uuid == page.Uuid) ?? -1;
                if (position >= 0)
                {
                    scene = storedScenes[position];
                    // Math.Min keeps the index valid when the model holds fewer scenes than the
                    // store: with 3 scenes in the model and the page at stored index 5, the page
                    // is inserted at 3.
                    PlayListModel.SceneItems.Insert(Math.Min(position, PlayListModel.SceneItems.Count), scene);
                }
            }

            if (scene == null)
            {
                return;
            }

            InitSceneData(scene);
            RaisePlayListContextChanged();
            RefreshAiCapsuleMode();
            // The restore task is started without being awaited, so this method returns before the
            // task finishes.
            _ = RaisePageActivatedForRestoreAsync(page);
        }

        /// <summary>
        /// 页面条新加了页（已在库里）：节目里还没有这一页时从库里取来插到 position
        /// </summary>
        private void InsertNewScene(Guid pageId, int position)
        {
            // If the model already has the page, only the context notification is raised and the
            // selection stays as it is.
            if (PlayListModel == null || PlayListModel.SceneItems.Any(item => item.PageId == pageId))
            {
                RaisePlayListContextChanged();
                return;
            }

            var stored = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(PlayListModel.Uuid);
            var scene = stored?.SceneItems.FirstOrDefault(item => item.PageId == pageId);
            if (scene == null)
            {
                return;
            }

            // Clamp keeps the position inside 0..Count: -1 becomes 0, and 10 with 4 scenes becomes
            // 4.
            PlayListModel.SceneItems.Insert(Math.Clamp(position, 0, PlayListModel.SceneItems.Count), scene);
            SelectSceneData = scene;
            RaisePlayListContextChanged();
            EnsureSelectedSceneVisible();
        }

        /// <summary>
        /// 页面条里标出选中的页
        /// </summary>
        private void EnsureSelectedSceneVisible()
        {
            var pages = WidContainerSettingControlViewModel?.CurrentPages;
            if (pages == null || SelectedSceneListItem == null)
            {
                return;
            }

            foreach (var page in pages)
            {
                // Every page in the strip is reassigned, so pages matching the selected Uuid are
                // marked and all the others are cleared.
                page.IsSelected = page.Uuid == SelectedSceneListItem.Uuid;
            }
        }

        /// <summary>
        /// 改了页后，把节目记为设备 sn 的关联节目
        /// </summary>
        private void UpdateDeviceRelatedPrograms(string sn, string programUuid)
        {
            NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(sn, programUuid);
        }
    }
}
