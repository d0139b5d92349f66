/*
 * A window where the user enters a prompt, generates an image at the program's size through the
 * agent service and previews it. It then hands the image's URL to the editor's add-to-canvas
 * callback together with the stored container and widget. One token source ties any pending
 * request to the window's lifetime, and closing the window cancels it.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Cloud.AIAgent;

/// <summary>
/// AI 智能体窗口：按提示词生成图片，预览后加到画布（有选中组件则替换其素材）
/// </summary>
public partial class AiAgentWindow : Window
{
    private readonly Func<string, string, WidgetContainerData, WidgetData, bool, Task> _addToCanvas;
    private readonly WidgetContainerData _container;
    private readonly WidgetData _widget;
    private readonly int _width;
    private readonly int _height;
    private readonly AiAgentService _service = new AiAgentService();
    /// <summary>
    /// Never replaced, so once the window has closed any later request is cancelled as well.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();
    private string _imageUrl = string.Empty;

    /// <param name="addToCanvas">编辑器的加画布回调 (mediaType, url, 容器, 组件, 是否 AI 生成)</param>
    /// <param name="width">生成图片的宽高（节目分辨率）</param>
    public AiAgentWindow(Func<string, string, WidgetContainerData, WidgetData, bool, Task> addToCanvas,
        WidgetContainerData container, WidgetData widget, int width, int height)
    {
        InitializeComponent();
        _addToCanvas = addToCanvas;
        _container = container;
        _widget = widget;
        _width = width;
        _height = height;
        Closed += (_, _) => _cts.Cancel();
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        string prompt = PromptBox.Text.Trim();
        if (prompt.Length == 0)
        {
            StatusText.Text = ResourceDictionaryManager.GetResource("AiAgent_PromptEmpty");
            return;
        }
        GenerateButton.IsEnabled = false;
        // Add stays disabled until a new image succeeds, so the previous URL can't be added while
        // a request is running.
        AddButton.IsEnabled = false;
        StatusText.Text = ResourceDictionaryManager.GetResource("AiAgent_Generating");
        var result = await _service.GenerateImageAsync(prompt, _width, _height, _cts.Token);
        // After closing, no control is updated and the buttons are left as they are.
        if (_cts.IsCancellationRequested)
        {
            return;
        }
        // Generate is re-enabled on failure too, while Add stays off until a success.
        GenerateButton.IsEnabled = true;
        if (!result.IsSuccess)
        {
            StatusText.Text = ResourceDictionaryManager.GetResource("AiAgent_GenerateFail");
            return;
        }
        _imageUrl = result.Url;
        // The preview loads directly from the returned URL.
        PreviewImage.Source = new BitmapImage(new Uri(_imageUrl));
        StatusText.Text = string.Empty;
        AddButton.IsEnabled = true;
    }

    private async void AddToCanvas_Click(object sender, RoutedEventArgs e)
    {
        AddButton.IsEnabled = false;
        // The "image" type and true mark the content as an AI-generated image; the window closes
        // only after the callback finishes.
        await _addToCanvas("image", _imageUrl, _container, _widget, true);
        Close();
    }
}
