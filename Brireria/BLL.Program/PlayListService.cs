// Until part 003's own BLL/Program/PlayListService.cs comes into the build (issue 8), this holds the
// one member that FoldScreenProgramBootstrap calls; that file replaces this one.
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Models;

namespace BLL.Program
{
    /// <summary>
    /// 播放列表服务
    /// </summary>
    public class PlayListService : NormalSingleton<PlayListService>
    {
        private readonly object _lock = new object();

        /// <summary>
        /// 应用折叠模式到现有播放列表
        /// </summary>
        public bool ApplyFoldEditMode(string uuid, int foldEditMode)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return false;
            }

            lock (_lock)
            {
                var playListData = NormalSingleton<PlayListManager>.Instance?.QueryPlayList(uuid);
                if (playListData == null)
                {
                    return false;
                }

                if (playListData.FoldEditMode == foldEditMode)
                {
                    return true;
                }

                playListData.FoldEditMode = foldEditMode;
                return NormalSingleton<PlayListManager>.Instance.ModifyPlayList(playListData);
            }
        }
    }
}
