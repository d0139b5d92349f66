/*
 * A dialog that collects the options for USB play as dependency properties, so XAML can bind them.
 * ConfirmCommand is supplied from outside. PlayMode defaults to true and CopyMode to false. Browse
 * opens a folder picker; only a confirmed pick sets SelectedPath and enables the confirm button,
 * so cancelling the picker keeps the previous path.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Brireria.UI.Schedule;

/// <summary>
/// U 盘快捷播放：选 U 盘目录、播放方式（即插即播 / 拷贝播放）和设备密码，确认命令以本窗口为参数
/// </summary>
public partial class UDiskPlayWindow : Window
{
    public static readonly DependencyProperty WindowTitleProperty =
        DependencyProperty.Register(nameof(WindowTitle), typeof(string), typeof(UDiskPlayWindow));

    public static readonly DependencyProperty PlayPasswordProperty =
        DependencyProperty.Register(nameof(PlayPassword), typeof(string), typeof(UDiskPlayWindow));

    public static readonly DependencyProperty SelectedPathProperty =
        DependencyProperty.Register(nameof(SelectedPath), typeof(string), typeof(UDiskPlayWindow));

    /// <summary>
    /// Defaults to true, so plug-and-play is the chosen mode when the window opens.
    /// </summary>
    public static readonly DependencyProperty PlayModeProperty =
        DependencyProperty.Register(nameof(PlayMode), typeof(bool), typeof(UDiskPlayWindow), new PropertyMetadata(true));

    public static readonly DependencyProperty CopyModeProperty =
        DependencyProperty.Register(nameof(CopyMode), typeof(bool), typeof(UDiskPlayWindow));

    public static readonly DependencyProperty ConfirmCommandProperty =
        DependencyProperty.Register(nameof(ConfirmCommand), typeof(ICommand), typeof(UDiskPlayWindow));

    public UDiskPlayWindow()
    {
        InitializeComponent();
        // WPF rejects an owner that has not been shown and a window owning itself, so Owner is set
        // only to a visible main window other than this one.
        if (Application.Current?.MainWindow is { IsVisible: true } mainWindow && mainWindow != this)
        {
            Owner = mainWindow;
        }
    }

    public string WindowTitle { get => (string)GetValue(WindowTitleProperty); set => SetValue(WindowTitleProperty, value); }

    public string PlayPassword { get => (string)GetValue(PlayPasswordProperty); set => SetValue(PlayPasswordProperty, value); }

    public string SelectedPath { get => (string)GetValue(SelectedPathProperty); set => SetValue(SelectedPathProperty, value); }

    /// <summary>
    /// 即插即播
    /// </summary>
    public bool PlayMode { get => (bool)GetValue(PlayModeProperty); set => SetValue(PlayModeProperty, value); }

    /// <summary>
    /// 拷贝到设备后播放
    /// </summary>
    public bool CopyMode { get => (bool)GetValue(CopyModeProperty); set => SetValue(CopyModeProperty, value); }

    public ICommand ConfirmCommand { get => (ICommand)GetValue(ConfirmCommandProperty); set => SetValue(ConfirmCommandProperty, value); }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dlg = new CommonOpenFileDialog { IsFolderPicker = true, Multiselect = false };
        if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
        {
            SelectedPath = dlg.FileName;
            // The only place this code enables the confirm button.
            ConfirmButton.IsEnabled = true;
        }
    }
}
