/*
 * Maps a cloud check-update response onto CheckUpdateResult, returning null when the response or
 * its download URL is missing. ProductType and ProductModel both take PackageName. The version
 * fills both ProductVersion and the annex VersionName. The upgrade description is parsed from
 * VersionDesc by UGDescription.FromVersionDesc.
 */
using Config.Upgrade;
using Brireria.Base.Log;
using Brireria.Bll.Model.CheckUpdate;

namespace Brireria.Bll.Software.Upgrade
{
    /// <summary>
    /// 将 AC2 返回的升级信息转换为现有上下位机结构化数据
    /// </summary>
    public static class CheckUpdateResponseAdapter
    {
        /// <summary>
        /// 将 AC2响应 转换成上下位机的业务类 <see cref="CheckUpdateResult"/>
        /// </summary>
        public static CheckUpdateResult? ToCheckUpdateResult(CloudDesktopCheckResponse? cloud)
        {
            // A blank Url alone is enough to report no update, even if the version fields are
            // present. The log records both the response and its URL.
            if (cloud == null || string.IsNullOrWhiteSpace(cloud.Url))
            {
                NLogHelper.LogInfo(LogModuleType.CheckUpdate,
                    $"上位机自升级 cloud:{cloud} url:{cloud?.Url}");
                return null;
            }
            UGDescription ugDescription =
                UGDescription.FromVersionDesc(cloud.VersionDesc);
            NLogHelper.LogInfo(LogModuleType.CheckUpdate,
                "AC2 响应映射成功 版本=" + cloud.Version + " versionCode=" + cloud.VersionCode);
            return new CheckUpdateResult
            {
                ProductType = cloud.PackageName,
                ProductModel = cloud.PackageName,
                ProductVersion = cloud.Version,
                DownloadAddress = cloud.Url,
                Md5 = cloud.Md5,
                Size = cloud.Size,
                UpgradeDescription = ugDescription,
                AnnexesDescription = new AnnexesDescription
                {
                    VersionName = cloud.Version,
                    VersionCode = cloud.VersionCode
                }
            };
        }
    }
}
