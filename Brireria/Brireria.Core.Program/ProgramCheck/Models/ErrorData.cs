/*
 * Result objects of the pre-publish check, nested from schedule to page to error kind to each
 * affected widget or file. A ScheduleErrorData holds one program's page errors. A PageErrorData
 * groups its errors by PublishErrorType, and each ErrorContent keeps a reference back to its page
 * along with the widgets or files involved. The collections are ObservableCollection, which raises
 * a change notification when items are added or removed. The delete and ignore handlers are plain
 * delegates set by whoever builds the error, and they receive the ErrorContent itself.
 */
using System;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.ProgramCheck.Models
{
    /// <summary>
    /// 一页的异常
    /// </summary>
    public class PageErrorData
    {
        public string PlayListUuid { get; set; }

        public string ScheduleUuid { get; set; }

        /// <summary>
        /// A Guid, while the playlist and schedule ids on this type are strings.
        /// </summary>
        public Guid SceneUuid { get; set; }

        public string PageName { get; set; }

        /// <summary>
        /// 每种异常类型一项
        /// </summary>
        public ObservableCollection<ErrorContent> Errors { get; set; } = new ObservableCollection<ErrorContent>();
    }

    /// <summary>
    /// 排期里一个节目的异常
    /// </summary>
    public class ScheduleErrorData
    {
        public string PlayListUuid { get; set; }

        public string PlayListName { get; set; }

        /// <summary>
        /// Starts as an empty collection, so pages can be added without a null check.
        /// </summary>
        public ObservableCollection<PageErrorData> PageErrors { get; set; } = new ObservableCollection<PageErrorData>();
    }

    /// <summary>
    /// 一页里的一种异常：出错的组件或文件，以及删除、忽略的处理
    /// </summary>
    public class ErrorContent
    {
        /// <summary>
        /// The error kind and owning page are fixed at creation; everything else can be set later.
        /// </summary>
        public ErrorContent(PublishErrorType publishErrorType, PageErrorData pageErrorData)
        {
            PublishErrorType = publishErrorType;
            PageErrorData = pageErrorData;
        }

        public PublishErrorType PublishErrorType { get; }

        /// <summary>
        /// 所在页
        /// </summary>
        public PageErrorData PageErrorData { get; }

        /// <summary>
        /// One entry per widget or file that has this error kind on this page.
        /// </summary>
        public ObservableCollection<SingleErrorData> ErrorDataLists { get; } = new ObservableCollection<SingleErrorData>();

        /// <summary>
        /// Called with this ErrorContent, so the handler can reach the page through PageErrorData.
        /// </summary>
        public Action<ErrorContent> DeleteAction { get; set; }

        public Action<ErrorContent> IngoreAction { get; set; }

        /// <summary>
        /// 显示的图片资源键
        /// </summary>
        public string PlaylistThumbnail { get; set; }

        /// <summary>
        /// Display text for the error kind; ErrorSuggestion holds the matching advice.
        /// </summary>
        public string ErrorTypeDetail { get; set; }

        public string ErrorSuggestion { get; set; }
    }

    /// <summary>
    /// 出错的一个组件或文件
    /// </summary>
    public class SingleErrorData
    {
        public Guid WidgetContainerUuid { get; set; }

        public Guid WidgetUuid { get; set; }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        /// <summary>
        /// 媒体类型（MediaTypeEnum 的名字）
        /// </summary>
        public string Type { get; set; }
    }
}
