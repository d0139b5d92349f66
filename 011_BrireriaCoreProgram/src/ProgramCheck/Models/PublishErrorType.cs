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
    }
}
