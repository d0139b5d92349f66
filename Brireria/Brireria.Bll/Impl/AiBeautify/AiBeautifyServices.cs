using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Interface;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.AiCommon.Api;

namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>AI 美化服务入口。程序启动时 <see cref="Init"/> 装配；未装配时各项为 null。</summary>
    public static class AiBeautifyServices
    {
        public static IAiBeautifyTaskService? Task { get; private set; }

        public static IAiBeautifyStyleQuery? StyleQuery { get; private set; }

        public static IAiBeautifyPageQuery? PageQuery { get; private set; }

        public static IAiBeautifyPageCommand? PageCommand { get; private set; }

        public static IAiStatusFeed? AiStatusFeed { get; private set; }

        /// <summary>执行器与页服务共用程序数据库的页记录、一份内存缓存与 AI 美化素材目录。</summary>
        /// <param name="pollInterval">等待云任务时的查询间隔，null 取默认。</param>
        public static void Init(TimeSpan? pollInterval = null)
        {
            var repo = new AiBeautifyPageRepository();
            var cache = new AiBeautifyPageMemoryCache();
            var assets = new AiBeautifyAssetStore();
            var gateway = new AiCommonGateway();
            var pages = new AiBeautifyPageService(repo, cache, assets);
            Task = new AiBeautifyTaskExecutor(
                repo,
                cache,
                gateway,
                new AiCommonHistoryWaiter(gateway, pollInterval),
                new AiBeautifySubmitConverter(),
                assets,
                new AiBeautifyResourceLocalizer(assets));
            StyleQuery = new AiBeautifyStyleQuery(gateway);
            PageQuery = pages;
            PageCommand = pages;
            AiStatusFeed = pages;
        }
    }
}
