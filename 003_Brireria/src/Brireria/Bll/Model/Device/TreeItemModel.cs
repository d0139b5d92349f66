namespace Brireria.Bll.Model.Device;

/// <summary>
/// 设备树上的一项
/// </summary>
public class TreeItemModel
{
    public string Name { get; set; }
}
