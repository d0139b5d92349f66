namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 分组类型
    /// </summary>
    public enum GroupType
    {
        /// <summary>
        /// 主分组
        /// </summary>
        MainGroup = 0,

        /// <summary>
        /// 子分组
        /// </summary>
        SubGroup = 1,
    }
}
