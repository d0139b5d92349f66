using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Common.Component.Base;

/// <summary>
/// 可拖入文件的 UserControl：接受从资源管理器拖入的文件，放下时以文件路径触发 FilesDropped。
/// </summary>
public class FileDragUserControl : UserControl
{
    public FileDragUserControl()
    {
        AllowDrop = true;
    }

    /// <summary>
    /// 拖入文件放下
    /// </summary>
    public event EventHandler<string[]> FilesDropped;

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        if (e.Handled) return;
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        if (e.Handled || e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        FilesDropped?.Invoke(this, files);
        e.Handled = true;
    }
}
