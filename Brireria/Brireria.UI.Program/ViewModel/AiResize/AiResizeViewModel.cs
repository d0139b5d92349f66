/*
 * Tracks whether a just-applied template's design size differs from the canvas and, if so, offers
 * a one-click fit. OnTemplateApplied records a pending fit; canvas edits, publishing, the start of
 * beautify, page changes and app exit discard it. IsButtonVisible is true only while the UI is
 * attached and a fit is pending. While a counter changed with interlocked calls is positive,
 * unforced OnCanvasEdited calls are ignored. Run claims the host's AI overlay, rescales every
 * layout on the target page from stretched to uniform scale, saves, starts a canvas refresh and
 * releases the overlay.
 */
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Interfaces;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Program.ViewModel.AiResize
{
    /// <summary>
    /// AI 适配胶囊：套用的模板设计尺寸与画布不同时出现；执行时把该页从拉伸改为等比缩放并居中，保存并刷新画布。
    /// 画布被编辑或节目发布后消失；选中切换等流程内可暂时抑制“编辑即消失”。
    /// </summary>
    public class AiResizeViewModel : ViewModelBase
    {
        /// <summary>抑制结束前的等待，盖住选中流程结束后的零星回调</summary>
        private const int SuppressEndDelayMs = 300;

        /// <summary>
        /// Depth of nested suppression; each Begin must be paired with exactly one End or
        /// ScheduleEnd call.
        /// </summary>
        private int _suppressCount;
        private bool _isUiAttached;
        /// <summary>
        /// Non-null means the button may show and RunCommand can execute.
        /// </summary>
        private PendingTemplate _pending;
        private IAiOverlayHost _host;

        public AiResizeViewModel()
        {
            RunCommand = new DelegateCommand<object>(_ => Run(), _ => _pending != null);
        }

        public ICommand RunCommand { get; }

        public bool IsButtonVisible => _isUiAttached && _pending != null;

        public void OnTemplateApplied(int sceneIndex, int designWidth, int designHeight, int width, int height, string templatePolotnoJson)
        {
            // Every size must be positive. For example, a 1920x1080 design on a 1920x1080 canvas,
            // or any zero size, clears the pending fit instead of setting one.
            bool differs = designWidth > 0 && designHeight > 0 && width > 0 && height > 0
                && (designWidth != width || designHeight != height);
            SetPending(differs && !string.IsNullOrEmpty(templatePolotnoJson)
                ? new PendingTemplate(sceneIndex, designWidth, designHeight, width, height)
                : null);
        }

        /// <summary>
        /// 画布被编辑：胶囊消失；抑制期间只有 force 才消失
        /// </summary>
        public void OnCanvasEdited(bool force = false)
        {
            // Volatile read because ScheduleEndSuppressCanvasEditHide decrements the counter on a
            // thread-pool thread.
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
            // A pending fit for the page now shown is kept.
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
            // The decrement runs on the default scheduler after 300 ms, so edits that arrive
            // within that window are still ignored.
            _ = Task.Delay(SuppressEndDelayMs).ContinueWith(_ => Interlocked.Decrement(ref _suppressCount), TaskScheduler.Default);
        }

        private void Run()
        {
            // Local copy, because SetPending(null) below clears the field before its values are
            // used.
            var pending = _pending;
            if (pending == null)
            {
                return;
            }
            // If another owner holds the overlay, the pending fit stays and nothing happens. With
            // no host bound, the pending state is still cleared but no page is changed.
            if (_host != null && !_host.TryBeginOverlay(AiOverlayOwner.Resize))
            {
                return;
            }
            try
            {
                SetPending(null);
                NLogHelper.LogInfo(LogModuleType.AI, $"AI适配 page={pending.SceneIndex} {pending.DesignWidth}x{pending.DesignHeight} -> {pending.Width}x{pending.Height}");
                // Only a host that is also a canvas host with a scene at that index gets its page
                // rescaled.
                if (_host is IPlayListCanvasHost canvas && canvas.PlayList?.SceneItems.ElementAtOrDefault(pending.SceneIndex) is SceneData scene)
                {
                    FitPage(scene, pending.DesignWidth, pending.DesignHeight, pending.Width, pending.Height);
                    canvas.SavePlayList();
                    // The refresh is not awaited, so the overlay is released as soon as the
                    // refresh starts.
                    _ = canvas.RefreshCanvasIfCurrentAsync(pending.SceneIndex);
                }
            }
            finally
            {
                // Reached only after TryBeginOverlay succeeded or with no host, so the overlay is
                // released only by the run that claimed it.
                _host?.EndOverlay(AiOverlayOwner.Resize);
            }
        }

        /// <summary>
        /// 套用时模板被拉伸到画布；改为按设计尺寸等比缩放，留白平均分在两边。页面上各区域与组件的布局（像素）随之换算。
        /// </summary>
        public static void FitPage(SceneData scene, int designWidth, int designHeight, int width, int height)
        {
            // Example: a 1920x1080 design on a 1080x1080 canvas gives scale = min(0.5625, 1) =
            // 0.5625, offsetX = 0 and offsetY = (1080 − 607.5) / 2 = 236.25.
            double scale = Math.Min((double)width / designWidth, (double)height / designHeight);
            double offsetX = (width - designWidth * scale) / 2, offsetY = (height - designHeight * scale) / 2;
            // 拉伸后的坐标先还原到设计尺寸，再等比缩放
            double kx = designWidth * scale / width, ky = designHeight * scale / height;
            var page = scene.Page;
            // Collects container layouts, their widgets' layouts and the page's loose widget
            // layouts. Nulls are dropped, and the reference-distinct step keeps a shared Layout
            // from being scaled twice.
            var layouts = (page?.WidgetContainers ?? Enumerable.Empty<WidgetContainerData>())
                .SelectMany(c => new[] { c.Layout }.Concat(c.Contents?.Widgets.Select(w => w.Layout) ?? Enumerable.Empty<Layout>()))
                .Concat(page?.Widgets.Select(w => w.Layout) ?? Enumerable.Empty<Layout>())
                .Where(l => l != null)
                .Distinct(ReferenceEqualityComparer.Instance)
                .Cast<Layout>()
                .ToList();
            foreach (var layout in layouts)
            {
                // A scratch copy whose screen size is the canvas supplies the values read through
                // xNum, yNum, widthNum and heightNum before the original layout is overwritten.
                var pixels = new Layout { x = layout.x, y = layout.y, width = layout.width, height = layout.height, screenWidth = width, screenHeight = height };
                layout.Setxyzwh(Pixels(pixels.xNum * kx + offsetX), Pixels(pixels.yNum * ky + offsetY), Pixels(pixels.widthNum * kx), Pixels(pixels.heightNum * ky));
            }
        }

        /// <summary>
        /// Math.Round uses banker's rounding (2.5 → 2, 3.5 → 4); invariant culture keeps the output
        /// free of locale formatting.
        /// </summary>
        private static string Pixels(double value) => Math.Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture);

        private void SetPending(PendingTemplate pending)
        {
            _pending = pending;
            // Every change notifies IsButtonVisible, including clearing an already-empty pending
            // fit.
            RaisePropertyChanged(nameof(IsButtonVisible));
        }

        private sealed record PendingTemplate(int SceneIndex, int DesignWidth, int DesignHeight, int Width, int Height);
    }
}
