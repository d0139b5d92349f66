/*
 * Error kinds found by the pre-publish check, plus a second set of names used by the editor's
 * repair action. The aliases share the numeric value of the kind they stand for, so a comparison
 * or switch treats FileExceptionError and MediaNotExist as one value. ERROR is placed one past
 * OfficeAnalysisFailed, and the members after it count up from there, so the added names do not
 * collide with the checked kinds.
 */
namespace Brireria.Core.Program.ProgramCheck.Models
{
    /// <summary>
    /// 发布前检查出的异常类型
    /// </summary>
    public enum PublishErrorType
    {
        /// <summary>页面没有组件</summary>
        PageExistEmpty,
        /// <summary>组件（区块）为空</summary>
        WidgetExistEmpty,
        /// <summary>素材文件丢失</summary>
        MediaNotExist,
        /// <summary>设备不支持 HDMI</summary>
        UnSupportHDMI,
        /// <summary>设备不支持环境信息媒体</summary>
        UnSupportNoEnvironmentMedia,
        /// <summary>超规格</summary>
        OverSpec,
        /// <summary>表格单元格数超限</summary>
        TableOverLimit,
        /// <summary>排期里的节目不存在</summary>
        ScheduleProgramNotExist,
        /// <summary>流媒体地址为空或过长</summary>
        StreamMediaAddressIsEmpty,
        /// <summary>RSS 地址为空或过长</summary>
        RssAddressIsEmpty,
        /// <summary>网页地址为空或过长</summary>
        HtmlAddressIsEmpty,
        /// <summary>文档仍在转换</summary>
        OfficeAnalysisInProgress,
        /// <summary>文档转换失败</summary>
        OfficeAnalysisFailed,

        // 编辑器发布检查修复（OnProgramCheckDeleteAction）所用的写法：与上面同一种错误的取同值
        PublishCheck_Tips_Publish_DeletePage = PageExistEmpty,
        /// <summary>
        /// Alias of WidgetExistEmpty, so both names compare equal.
        /// </summary>
        PublishCheck_Tips_Publish_DeleteWidgetContainer = WidgetExistEmpty,
        PublishCheck_Tips_Publish_FileNotExists = MediaNotExist,
        /// <summary>
        /// A second alias of MediaNotExist, alongside PublishCheck_Tips_Publish_FileNotExists.
        /// </summary>
        FileExceptionError = MediaNotExist,
        /// <summary>
        /// The explicit value ends the alias run. Without it, ERROR would follow MediaNotExist (2)
        /// and become 3, the value of UnSupportHDMI. With it, ERROR is 13.
        /// </summary>
        ERROR = OfficeAnalysisFailed + 1,
        /// <summary>
        /// Counts up from ERROR, so this member is 14 and UpgradeOfficeImages is 22.
        /// </summary>
        PublishCheck_Tips_Publish_TimeInvalid,
        PublishCheck_Tips_Publish_DownLoadFile,
        PublishCheck_Tips_Publish_NotMatchDevice,
        PublishCheck_Tips_Publish_DeleteMedia,
        PublishCheck_Tips_Publish_QRRequireNetwork,
        PublishCheck_Tips_Publish_MediaInfoNotExists_PageOnlyOne,
        PublishCheck_Tips_Publish_MediaContainerNotExists_PageOnlyOne,
        PublishCheck_Tips_Publish_WidgetDataEmptyDeleteWidget,
        UpgradeOfficeImages,
    }
}
