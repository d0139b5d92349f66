/*
 * Menu item whose icon follows a dependency property: each IconSource change builds a new 16×16
 * Image and assigns it to Icon.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brireria.UI.Common.Component.Menus;

/// <summary>
/// 带图标的菜单项：IconSource 显示为菜单项的图标
/// </summary>
public class TopMenuItem : MenuItem
{
    /// <summary>
    /// The callback runs on every value change, and any value that is not an ImageSource, including
    /// null, sets Icon to null, so clearing IconSource removes the icon.
    /// </summary>
    public static readonly DependencyProperty IconSourceProperty =
        DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(TopMenuItem),
            new PropertyMetadata(null, (d, e) => ((TopMenuItem)d).Icon = e.NewValue is ImageSource source
                ? new Image { Source = source, Width = 16, Height = 16 }
                : null));

    public ImageSource? IconSource
    {
        get => (ImageSource?)GetValue(IconSourceProperty);
        set => SetValue(IconSourceProperty, value);
    }
}
