namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>AI 美化页操作。</summary>
    public interface IAiBeautifyPageCommand
    {
        /// <summary>回到原稿：删美化行与本地结果，有行时返回 true。</summary>
        bool RevertToOriginal(string playListUuid, string pageUuid);

        /// <summary>节目保存或发布后：其美化页都不能再回原稿。</summary>
        void MarkAllByPlayList(string playListUuid);
    }
}
