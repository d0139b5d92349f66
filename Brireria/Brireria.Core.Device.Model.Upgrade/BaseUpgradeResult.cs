namespace Brireria.Core.Device.Model.Upgrade
{
    /// <summary>
    /// 基础升级结果。
    /// </summary>
    public abstract class BaseUpgradeResult
    {
        /// <summary>
        /// 构造函数。
        /// </summary>
        protected BaseUpgradeResult()
        {

        }
    }
}
