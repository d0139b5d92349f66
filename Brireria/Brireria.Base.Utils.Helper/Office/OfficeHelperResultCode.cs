namespace Brireria.Base.Utils.Helper.Office
{
    /// <summary>
    /// Office 文档转图片的结果
    /// </summary>
    public enum OfficeHelperResultCode
    {
        Success,
        /// <summary>
        /// 创建输出目录失败
        /// </summary>
        CreateOutputPathFailed,
        /// <summary>
        /// 转换参数与文档类型不符
        /// </summary>
        InconsistentRequestParameterTypes,
        /// <summary>
        /// 源文件被占用，无法复制
        /// </summary>
        FileOccupied,
        /// <summary>
        /// 未安装 Office 和 WPS
        /// </summary>
        OfflineAndWpsNotInstalled,
        OtherError,
        /// <summary>
        /// 源文件不存在
        /// </summary>
        FileNotFound,
        /// <summary>
        /// 转换已取消或结果已过期
        /// </summary>
        Cancelled,
        /// <summary>
        /// 转换过程出错
        /// </summary>
        ProcessingError,
        UnknownError,
    }
}
