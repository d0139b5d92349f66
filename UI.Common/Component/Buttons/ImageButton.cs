using System.Windows.Controls;

namespace Brireria.UI.Common.Component.Buttons;

/// <summary>
/// 图片按钮：普通 Button，图片由使用方的内容或样式给出（节目编辑的添加、排序、删除按钮）。
/// </summary>
public class ImageButton : Button
{
}
