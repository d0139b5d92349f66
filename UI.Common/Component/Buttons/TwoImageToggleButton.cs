using System.Windows.Controls.Primitives;

namespace Brireria.UI.Common.Component.Buttons;

/// <summary>
/// 双图切换按钮：普通 ToggleButton，选中与未选中的图片由使用方的内容或样式给出。
/// </summary>
public class TwoImageToggleButton : ToggleButton
{
}
