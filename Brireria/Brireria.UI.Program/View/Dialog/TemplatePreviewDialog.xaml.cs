/*
 * Modal template preview. ShowPreview builds the dialog and disables Apply when there is no canvas
 * host. After the window loads it downloads the thumbnail and shows it, and the call blocks until
 * the dialog closes. Apply closes the window first and then awaits the supplied apply callback.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Brireria.BLL.Cloud.Template;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.View.Dialog;

/// <summary>
/// 模版预览：大图与设计尺寸，可直接应用到当前页（不再确认覆盖）
/// </summary>
public partial class TemplatePreviewDialog : Window
{
    private readonly TemplateItemViewModel _item;
    private readonly Func<TemplateItemViewModel, Task> _apply;

    private TemplatePreviewDialog(TemplateItemViewModel item, Func<TemplateItemViewModel, Task> apply)
    {
        InitializeComponent();
        _item = item;
        _apply = apply;
        titleText.Text = $"{item.Name}  {item.SizeText}";
    }

    public static void ShowPreview(TemplateItemViewModel item, ITemplateService templateService, IPlayListCanvasHost canvasHost,
        string layoutOrientation, Window? owner, Func<TemplateItemViewModel, Task> apply)
    {
        var dialog = new TemplatePreviewDialog(item, apply) { Owner = owner };
        dialog.applyButton.IsEnabled = canvasHost != null;
        dialog.Loaded += async (_, _) =>
        {
            var path = await templateService.DownloadThumbnailAsync(item.Template, CancellationToken.None);
            // A null path leaves the preview image empty.
            if (path != null)
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image file is not held open
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                image.EndInit();
                dialog.previewImage.Source = image;
            }
        };
        dialog.ShowDialog();
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Closing first ends the modal loop, so ShowPreview returns before the apply work
        // finishes.
        Close();
        await _apply(_item);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
