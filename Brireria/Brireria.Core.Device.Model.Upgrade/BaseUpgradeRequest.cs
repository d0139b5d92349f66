using System;

namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 基础升级请求。
    /// </summary>
    public abstract class BaseUpgradeRequest
    {
        /// <summary>
        /// 升级文件MD5。
        /// </summary>
        public string MD5 { get; set; } = string.Empty;
        /// <summary>
        /// 本地保存文件名称, .img, 升级包文件名称.
        /// </summary>
        public string UpgradeFileName { get; set; } = string.Empty;
        /// <summary>
        /// 本地降级文件路径。
        /// （全路径）
        /// </summary>
        public string LocalPath { get; set; } = string.Empty;
        /// <summary>
        /// 修复版本如: 4.5.13 (系统的例外, 系统上下位机配置的版本 4.5.13(5313))
        /// </summary>
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// 构造函数。
        /// </summary>
        protected BaseUpgradeRequest() { }

        /// <summary>
        /// 文件大小
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// A flag carried by the request. It is not used by any member of these classes.
        /// </summary>
        public bool IsSystemPackage { get; set; }
    }
    /// <summary>
    /// 本地升级请求类
    /// </summary>
    public class LocalUpgradeRequest : BaseUpgradeRequest
    {
        /// <summary>
        /// 固件包类型。
        /// </summary>
        public PackageType? PackageType { get; set; }
        /// <summary>
        /// 是否安装后启动。
        /// （安卓应用程序。）
        /// </summary>
        public bool? StartupAfterInstalled { get; set; }
        /// <summary>
        /// 是否系统启动自启动使用。
        /// （安卓应用程序。）
        /// </summary>
        public bool? StartupAfterBoot { get; set; }
        /// <summary>
        /// A null PackageType or startup flag means that value was not set on the request.
        /// </summary>
        public LocalUpgradeRequest()
        {

        }
    }
    /// <summary>
    /// 云端升级请求类
    /// </summary>
    public class OnlineUpgradeRequest : BaseUpgradeRequest
    {
        /// <summary>
        /// 包的下载地址。
        /// </summary>
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// Url defaults to empty. UpgradePackageComparer.IsSame treats an empty or blank Url as a
        /// mismatch, even when the versions match.
        /// </summary>
        public OnlineUpgradeRequest()
        {

        }
    }
    /// <summary>
    /// A degrade request adds no members of its own. It relies on the base fields, with LocalPath
    /// holding the full path of the package.
    /// </summary>
    public class LocalDegradeRequest : BaseUpgradeRequest
    {
        public LocalDegradeRequest()
        {
        }
    }
}
