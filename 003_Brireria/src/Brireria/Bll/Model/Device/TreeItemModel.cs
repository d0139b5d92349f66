namespace Brireria.Bll.Model.Device;

/// <summary>
/// 设备树上的一项
/// </summary>
public class TreeItemModel
{
    public string Name { get; set; }

    /// <summary>
    /// 分组或设备的标识
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// 设备的 SN 与地址；分组为空
    /// </summary>
    public virtual string SN => null;

    public virtual string IpAddress => null;
}
