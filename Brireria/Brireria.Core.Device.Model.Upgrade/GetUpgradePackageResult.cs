/*
 * Describes a cloud upgrade package; the string fields and Checksum are initialized to empty
 * values rather than null.
 */
namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 云端提供的升级包
    /// </summary>
    public class GetUpgradePackageResult
    {
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// 下载地址
        /// </summary>
        public string Url { get; set; } = string.Empty;

        public long Size { get; set; }

        /// <summary>
        /// A fresh Checksum starts with an empty Md5.
        /// </summary>
        public Checksum Checksum { get; set; } = new Checksum();

        public bool IsSystemPackage { get; set; }
    }

    /// <summary>
    /// 升级包校验值
    /// </summary>
    public class Checksum
    {
        public string Md5 { get; set; } = string.Empty;
    }
}
