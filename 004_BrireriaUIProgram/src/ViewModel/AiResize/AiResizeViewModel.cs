using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Interfaces;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json.Linq;

namespace Brireria.UI.Program.ViewModel.AiResize
{
    /// <summary>
    /// AI 适配胶囊：套用的模板设计尺寸与画布不同时出现；执行时把模板的 Polotno 页面等比缩放并居中到画布尺寸。
    /// 画布被编辑或节目发布后消失；选中切换等流程内可暂时抑制“编辑即消失”。
    /// </summary>
    public class AiResizeViewModel : ViewModelBase
    {
        /// <summary>抑制结束前的等待，盖住选中流程结束后的零星回调</summary>
        private const int SuppressEndDelayMs = 300;

        private int _suppressCount;
        private bool _isUiAttached;
        private PendingTemplate _pending;
        private IAiOverlayHost _host;

        public AiResizeViewModel()
        {
            RunCommand = new DelegateCommand<object>(_ => Run(), _ => _pending != null);
        }

        public ICommand RunCommand { get; }

        public bool IsButtonVisible => _isUiAttached && _pending != null;

        /// <summary>
        /// 适配完成：页序号与缩放后的 Polotno JSON
        /// </summary>
        public event Action<int, string> Resized;

        public void OnTemplateApplied(int sceneIndex, int designWidth, int designHeight, int width, int height, string templatePolotnoJson)
        {
            bool differs = designWidth > 0 && designHeight > 0 && width > 0 && height > 0
                && (designWidth != width || designHeight != height);
            SetPending(differs && !string.IsNullOrEmpty(templatePolotnoJson)
                ? new PendingTemplate(sceneIndex, designWidth, designHeight, width, height, templatePolotnoJson)
                : null);
        }

        /// <summary>
        /// 画布被编辑：胶囊消失；抑制期间只有 force 才消失
        /// </summary>
        public void OnCanvasEdited(bool force = false)
        {
            if (!force && Volatile.Read(ref _suppressCount) > 0)
            {
                return;
            }
            SetPending(null);
        }

        public void OnPublished() => SetPending(null);

        /// <summary>编辑器：适配期间占用它的 AI 覆盖层</summary>
        public void BindHost(IAiOverlayHost host) => _host = host;

        /// <summary>适配正在进行（覆盖层归 Resize）</summary>
        public bool HasUnfinishedWork => _host?.OverlayOwner == AiOverlayOwner.Resize;

        /// <summary>美化开始：胶囊消失</summary>
        public void OnBeautifyStarted() => SetPending(null);

        /// <summary>切到别的页：待适配的模板不属于这一页时胶囊消失</summary>
        public void OnPageChanged(int sceneIndex)
        {
            if (_pending != null && _pending.SceneIndex != sceneIndex)
            {
                SetPending(null);
            }
        }

        /// <summary>关软：放弃待适配与进行中的适配</summary>
        public void CancelForAppExit()
        {
            SetPending(null);
            _host?.EndOverlay(AiOverlayOwner.Resize);
        }

        public void AttachUi()
        {
            _isUiAttached = true;
            RaisePropertyChanged(nameof(IsButtonVisible));
        }

        public void DetachUi()
        {
            _isUiAttached = false;
            RaisePropertyChanged(nameof(IsButtonVisible));
        }

        public void BeginSuppressCanvasEditHide() => Interlocked.Increment(ref _suppressCount);

        public void EndSuppressCanvasEditHide() => Interlocked.Decrement(ref _suppressCount);

        public void ScheduleEndSuppressCanvasEditHide()
        {
            _ = Task.Delay(SuppressEndDelayMs).ContinueWith(_ => Interlocked.Decrement(ref _suppressCount), TaskScheduler.Default);
        }

        private void Run()
        {
            var pending = _pending;
            if (pending == null)
            {
                return;
            }
            if (_host != null && !_host.TryBeginOverlay(AiOverlayOwner.Resize))
            {
                return;
            }
            try
            {
                string json = ResizePolotno(pending.Json, pending.DesignWidth, pending.DesignHeight, pending.Width, pending.Height);
                SetPending(null);
                NLogHelper.LogInfo(LogModuleType.AI, $"AI适配 page={pending.SceneIndex} {pending.DesignWidth}x{pending.DesignHeight} -> {pending.Width}x{pending.Height}");
                Resized?.Invoke(pending.SceneIndex, json);
            }
            finally
            {
                _host?.EndOverlay(AiOverlayOwner.Resize);
            }
        }

        /// <summary>
        /// 把设计尺寸的 Polotno 页面等比缩放到目标尺寸，留白平均分在两边
        /// </summary>
        public static string ResizePolotno(string json, int designWidth, int designHeight, int width, int height)
        {
            var design = JObject.Parse(json);
            double scale = Math.Min((double)width / designWidth, (double)height / designHeight);
            double offsetX = (width - designWidth * scale) / 2, offsetY = (height - designHeight * scale) / 2;
            design["width"] = width;
            design["height"] = height;
            foreach (var child in design.SelectTokens("pages[*].children[*]").OfType<JObject>())
            {
                Scale(child, "x", scale, offsetX);
                Scale(child, "y", scale, offsetY);
                Scale(child, "width", scale, 0);
                Scale(child, "height", scale, 0);
                Scale(child, "fontSize", scale, 0);
            }
            return design.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static void Scale(JObject node, string name, double scale, double offset)
        {
            if (node[name]?.Type is JTokenType.Integer or JTokenType.Float)
            {
                node[name] = Math.Round((double)node[name] * scale + offset, 2);
            }
        }

        private void SetPending(PendingTemplate pending)
        {
            _pending = pending;
            RaisePropertyChanged(nameof(IsButtonVisible));
        }

        private sealed record PendingTemplate(int SceneIndex, int DesignWidth, int DesignHeight, int Width, int Height, string Json);
    }
}
