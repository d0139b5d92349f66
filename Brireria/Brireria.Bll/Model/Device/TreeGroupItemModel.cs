/*
 * A group node of the device tree. It reports IsGroup as true and adds a group type and a bindable
 * rename-in-progress flag.
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Model.Device;

/// <summary>
/// 设备树上的分组项（根节点也是一个分组）
/// </summary>
public class TreeGroupItemModel : TreeItemModel
{
    private bool _isEditing;

    public override bool IsGroup => true;

    public GroupType GroupType { get; set; }

    /// <summary>
    /// 是否处于重命名编辑状态
    /// </summary>
    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }
}
