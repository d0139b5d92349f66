namespace Brireria.Core.Program
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Brireria.Base.Log;
    using Brireria.Core.Program.Model.Data;
    using Brireria.Core.Program.Models.Enums;
    using Brireria.Core.Program.Models.JsonModel.ColorfulText;
    using Brireria.Core.Program.Models.JsonModel.DataBase;
    using Brireria.Core.Program.Models.JsonModel.Office;
    using Brireria.Core.Program.Models.JsonModel.RichText;
    using Brireria.Core.Program.Models.JsonModel.RSS;
    using Brireria.Core.Program.Models.JsonModel.Table;
    using Brireria.Core.Program.Models.JsonModel.WeatherMedia.RealTimeMedia;

    /// <summary>
    /// Every member is static, and all state lives in the PlayListData, SceneData and WidgetData
    /// objects passed in, which many of these methods modify in place.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 判断播放规则是否为时长（DURATION）
        /// </summary>
        /// <param name="rules">播放规则值</param>
        /// <returns>true-时长（保持 Duration 不变）；false-次数（可根据组件时长更新 Duration）</returns>
        public static bool IsDurationRule(this string rules)
        {
            // Null, empty or whitespace rules are not DURATION; ToUpper makes "duration" or
            // "Duration" match.
            if (string.IsNullOrWhiteSpace(rules)) return false;
            return rules.ToUpper() == "DURATION";
        }

        /// <summary>
        /// 判断播放规则是否为次数（TIMES / TIMES_COMPLETE）
        /// </summary>
        /// <param name="rules">播放规则值</param>
        /// <returns>true-次数（可根据组件时长更新 Duration）；false-时长（保持 Duration 不变）</returns>
        public static bool IsTimesRule(this string rules)
        {
            // A blank rule counts as TIMES here, while IsDurationRule returns false for it. Any
            // other unrecognized string, such as "ABC", returns false from both methods, so the
            // two checks are not opposites and results depend on which one a caller tests.
            if (string.IsNullOrWhiteSpace(rules)) return true; // 默认按 TIMES 处理
            var normalized = rules.ToUpper();
            return normalized == "TIMES" || normalized == "TIMES_COMPLETE";
        }

        /// <summary>
        /// 将节目播放规则转换为设备可识别的规则格式
        /// <para>规则转换逻辑：</para>
        /// <para>1. DURATION 规则始终保持 DURATION 不变</para>
        /// <para>2. T1-6.x 设备（不支持 TIMES_COMPLETE）：统一转换为 TIMES</para>
        /// <para>3. 支持 TIMES_COMPLETE 的设备：TIMES 和 TIMES_COMPLETE 统一转换为 TIMES_COMPLETE，其他按 TIMES 处理</para>
        /// </summary>
        /// <param name="currentRule">节目当前播放规则（DURATION 或 TIMES 或 TIMES_COMPLETE）</param>
        /// <param name="isSupportPageDuration">绑定的设备是否支持 TIMES_COMPLETE 规则（支持则为 true）</param>
        /// <returns>设备可识别的规则格式</returns>
        public static string ConvertRuleForDevice(string currentRule, bool isSupportPageDuration)
        {
            // 容错处理：若规则为空，默认按 TIMES 处理
            if (string.IsNullOrWhiteSpace(currentRule))
            {
                return "TIMES";
            }

            // Uppercasing lets "times_complete" or "Duration" match the literal checks below.
            var upperRule = currentRule.ToUpper();

            // 步骤1：对 DURATION 规则直接处理（无需区分设备能力）
            if (upperRule == "DURATION")
            {
                return "DURATION";
            }

            // 步骤2：对 TIMES / TIMES_COMPLETE 规则，根据设备能力转换
            if (isSupportPageDuration)
            {
                // 支持 TIMES_COMPLETE 的设备：统一使用 TIMES_COMPLETE
                if (upperRule == "TIMES" || upperRule == "TIMES_COMPLETE")
                {
                    // Example: "times" on a supporting device gives "TIMES_COMPLETE". An
                    // unrecognized rule such as "ABC" fails this check and falls through to
                    // "TIMES", even when the device supports TIMES_COMPLETE.
                    return "TIMES_COMPLETE";
                }
            }

            // T1-6.x 设备（不支持 TIMES_COMPLETE）及其他情况：统一转换为 TIMES
            return "TIMES";
        }

        /// <summary>
        /// 收集页面组件的时长集合（用于取最大值口径）
        /// <para>单组件：即 widget.Duration（内置规则下为 Duration × RepeatCount）</para>
        /// <para>组件组：即 SceneContent.Widgets 总时长（Sum，内置规则下为 ΣDuration × RepeatCount）</para>
        /// </summary>
        /// <param name="item">页面数据</param>
        /// <returns>组件时长集合</returns>
        private static List<long> CollectWidgetDurations(SceneData item)
        {
            var durations = new List<long>();
            // A null item or page yields an empty list, which callers treat as having no widgets,
            // distinct from a list of zero durations.
            if (item?.Page == null) return durations;

            // 遍历主 Widgets（单组件或组件组的子项由 Content 内递归处理）
            if (item.Page.Widgets != null)
            {
                foreach (var widget in item.Page.Widgets)
                {
                    // Each top-level widget adds exactly one entry, even a null widget (entry 0).
                    // The helper also rewrites the widget's Duration and RepeatCount when
                    // RepeatCount exceeds 1, so collecting is not read-only.
                    var repeatCount = NormalizeWidgetRepeatCountInCalculation(widget);
                    durations.Add(repeatCount);
                }
            }

            // 遍历组件组（容器）
            if (item.Page.WidgetContainers != null)
            {
                foreach (var container in item.Page.WidgetContainers)
                {
                    // A group without Contents or a widget list adds no entry; a group with an
                    // empty list adds 0.
                    if (container?.Contents?.Widgets != null)
                    {
                        // 每个容器的时长 = 容器内Widgets的Duration之和
                        long containerDuration = 0;
                        // A null child inside a group adds 0 to the group sum.
                        foreach (var widget in container.Contents.Widgets)
                        {
                            var repeatCount = NormalizeWidgetRepeatCountInCalculation(widget);
                            // Group children are added together rather than maxed: children of
                            // 3000 and 4000 give a single entry of 7000, which then competes with
                            // the top-level widget entries in the maximum taken by callers.
                            containerDuration += repeatCount;
                        }
                        durations.Add(containerDuration);  // 一个容器算一个值
                    }
                }
            }

            return durations;
        }

        /// <summary>
        /// 获取媒体的有效时长（处理异常data: 时长 × 次数 ）
        /// 即vplayer旧版本处理
        /// </summary>
        private static long NormalizeWidgetRepeatCountInCalculation(WidgetData widget)
        {
            // A null widget contributes 0 and is not touched.
            if (widget == null) return 0;
            
            // A missing RepeatCount counts as one play.
            long repeatCount = widget.RepeatCount ?? 1;
            
            if (widget.Type == MediaTypeEnum.VIDEO.ToString())
            {
                // Video widgets return Duration alone, ignoring RepeatCount, and are left
                // unmodified here; NormalizeWidgetRepeatCount, by contrast, resets their
                // RepeatCount to 1.
                return widget.Duration;
            }
            
            // With RepeatCount 1 this is just Duration; a RepeatCount of 0 yields 0 and a negative
            // one a negative value, with no rewrite.
            long actualDuration = widget.Duration * repeatCount;
            
            // 计算有效时长（处理异常data: 时长 × 次数 ）
            if (repeatCount > 1)
            {
                // 异常data修复：把时长 × 次数的值赋给时长，次数设为1
                long originalDuration = widget.Duration;
                long originalRepeatCount = repeatCount;
                
                // Writing the product back makes repeated calls agree: Duration 5000 with
                // RepeatCount 3 becomes Duration 15000 and RepeatCount 1, returning 15000, and the
                // next call skips this block and returns 15000 again instead of 45000.
                widget.Duration = originalDuration * originalRepeatCount;
                widget.RepeatCount = 1;
                
                NLogHelper.LogWarn($"播放时长：兼容处理 {widget.Name} - 原时长: {originalDuration}ms, " + $"原重复次数: {originalRepeatCount}, " + $"已自动转换：时长 {widget.Duration}ms, 重复次数 1");
                
                // 重新计算
                actualDuration = widget.Duration;
            }
            return actualDuration;
        }

        /// <summary>
        /// 规范化页面下所有媒体组件的时长和次数字段（兼容处理）
        /// <para>策略：</para>
        /// <para>1. 视频媒体：以 Duration 为准，RepeatCount 统一重置为 1</para>
        /// <para>2. 其他媒体类型：如果 RepeatCount > 1，将 Duration = Duration × RepeatCount，然后 RepeatCount 设为 1</para>
        /// </summary>
        /// <param name="playListData">节目数据</param>
        public static void NormalizeWidgetRepeatCount(PlayListData playListData)
        {
            // This pass rewrites every page up front and logs at debug level. Unlike the
            // calculation helper, it also resets RepeatCount on video widgets.
            if (playListData == null || playListData.SceneItems == null)
                return;

            int normalizedCount = 0;
            foreach (var item in playListData.SceneItems)
            {
                // Pages without Page are skipped. Top-level widgets and group children follow
                // identical rules below; only the log text differs.
                if (item?.Page == null)
                    continue;

                // 处理主 Widgets
                if (item.Page.Widgets != null)
                {
                    foreach (var widget in item.Page.Widgets)
                    {
                        if (widget == null)
                            continue;

                        // Only counts above 1 are rewritten; null, 0 and 1 are left as they are.
                        if (widget.RepeatCount.HasValue && widget.RepeatCount.Value > 1)
                        {
                            // The type test compares exactly against the enum name, so a type
                            // string in different case is handled as non-video and gets
                            // multiplied.
                            if (widget.Type == MediaTypeEnum.VIDEO.ToString())
                            {
                                // 视频媒体：以 Duration 为准，丢弃异常次数字段，重置为 1
                                widget.RepeatCount = 1;
                                normalizedCount++;
                                NLogHelper.LogDebug($"兼容处理：视频媒体 {widget.Name} 丢弃历史次数，保持时长 {widget.Duration}ms，次数重置为1");
                            }
                            else
                            {
                                // 其他媒体类型：将 时长 × 次数 的结果赋给时长，然后重置次数为1
                                long originalDuration = widget.Duration;
                                int originalRepeatCount = widget.RepeatCount.Value;
                                
                                // The multiplication is done in long: Duration 8000 with
                                // RepeatCount 4 becomes 32000, and RepeatCount becomes 1.
                                widget.Duration = originalDuration * originalRepeatCount;
                                widget.RepeatCount = 1;
                                normalizedCount++;
                                NLogHelper.LogDebug($"兼容处理：媒体 {widget.Name} 次数转换：时长 {originalDuration}ms × 次数 {originalRepeatCount} = {widget.Duration}ms，次数已设置为1");
                            }
                        }
                    }
                }

                // 处理组件组（容器内的 Widgets）
                if (item.Page.WidgetContainers != null)
                {
                    foreach (var container in item.Page.WidgetContainers)
                    {
                        // Groups without Contents or a widget list are skipped; each child then
                        // follows the same rules as a top-level widget.
                        if (container?.Contents?.Widgets == null)
                            continue;

                        foreach (var widget in container.Contents.Widgets)
                        {
                            if (widget == null)
                                continue;

                            if (widget.RepeatCount.HasValue && widget.RepeatCount.Value > 1)
                            {
                                if (widget.Type == MediaTypeEnum.VIDEO.ToString())
                                {
                                    // 视频媒体：以 Duration 为准，丢弃异常次数字段，重置为 1
                                    widget.RepeatCount = 1;
                                    normalizedCount++;
                                    NLogHelper.LogDebug($"兼容处理：容器内视频媒体 {widget.Name} 丢弃历史次数，保持时长 {widget.Duration}ms，次数重置为1");
                                }
                                else
                                {
                                    // 其他媒体类型：将 时长 × 次数 的结果赋给时长，然后重置次数为1
                                    long originalDuration = widget.Duration;
                                    int originalRepeatCount = widget.RepeatCount.Value;
                                    
                                    widget.Duration = originalDuration * originalRepeatCount;
                                    widget.RepeatCount = 1;
                                    normalizedCount++;
                                    NLogHelper.LogDebug($"兼容处理：容器内媒体 {widget.Name}  次数转换：时长 {originalDuration}ms × 次数 {originalRepeatCount} = {widget.Duration}ms，次数已设置为1");
                                }
                            }
                        }
                    }
                }
            }

            // The summary is written only when at least one widget changed, counting video resets
            // and multiplications together.
            if (normalizedCount > 0)
            {
                NLogHelper.LogInfo($"兼容处理完成：节目 {playListData.Name} 共转换 {normalizedCount} 个媒体的次数为时长");
            }
        }

        /// <summary>
        /// 规范化节目分页媒体的每页时长单位, 把历史字段 PageSwitchAttributes.RemainDuration 从秒转换为毫秒。
        /// </summary>
        public static void NormalizeWidgetPageSwitchRemainDuration(PlayListData playListData)
        {
            // EnumerateWidgets reads SceneItems without its own null check, so this guard must
            // stay before the loop.
            if (playListData == null || playListData.SceneItems == null)
                return;

            int normalizedCount = 0;
            foreach (var widget in EnumerateWidgets(playListData))
            {
                // EnumerateWidgets passes null entries through, so they are dropped here.
                if (widget == null)
                    continue;

                // Each widget adds 0 or 1, so the total is the number of widgets whose setting was
                // converted.
                normalizedCount += NormalizeWidgetPageSwitchRemainDuration(widget);
            }

            if (normalizedCount > 0)
            {
                NLogHelper.LogInfo($"兼容处理完成：节目 {playListData.Name} 共转换 {normalizedCount} 个分页媒体的每页时长为毫秒");
            }
        }

        /// <summary>
        /// Lazily yields, page by page, the top-level widgets followed by the children of each
        /// widget group, null widgets included. Pages without Page and groups without Contents or a
        /// widget list are skipped.
        /// </summary>
        private static IEnumerable<WidgetData> EnumerateWidgets(PlayListData playListData)
        {
            foreach (var item in playListData.SceneItems)
            {
                if (item?.Page == null)
                    continue;

                if (item.Page.Widgets != null)
                {
                    foreach (var widget in item.Page.Widgets)
                    {
                        yield return widget;
                    }
                }

                if (item.Page.WidgetContainers != null)
                {
                    foreach (var container in item.Page.WidgetContainers)
                    {
                        if (container?.Contents?.Widgets == null)
                            continue;

                        foreach (var widget in container.Contents.Widgets)
                        {
                            yield return widget;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns 1 when one page-switch value was converted, otherwise 0. A blank type counts as
        /// 0.
        /// </summary>
        private static int NormalizeWidgetPageSwitchRemainDuration(WidgetData widget)
        {
            if (string.IsNullOrWhiteSpace(widget.Type))
                return 0;

            try
            {
                // Enum.TryParse is case-sensitive here, so only type strings matching a
                // MediaTypeEnum name exactly are dispatched; all others count as 0.
                if (!Enum.TryParse(widget.Type, out MediaTypeEnum mediaType))
                    return 0;

                switch (mediaType)
                {
                    // RICH_TEXT and ARCH_TEXT both read their settings as RichTextInfo metadata.
                    case MediaTypeEnum.RICH_TEXT:
                    case MediaTypeEnum.ARCH_TEXT:
                        return NormalizeRichTextPageSwitchRemainDuration(widget);
                    case MediaTypeEnum.TABLE:
                        return NormalizeTablePageSwitchRemainDuration(widget);
                    case MediaTypeEnum.DATABASE:
                        return NormalizeDataBasePageSwitchRemainDuration(widget);
                    case MediaTypeEnum.RT_MEDIA:
                        return NormalizeRealTimePageSwitchRemainDuration(widget);
                    case MediaTypeEnum.SIMPLE_RSS:
                        return NormalizeRssPageSwitchRemainDuration(widget);
                    case MediaTypeEnum.COLORFUL_TEXT:
                        return NormalizeColorfulTextPageSwitchRemainDuration(widget);
                    case MediaTypeEnum.OfficeControl:
                        return NormalizeOfficePageSwitchRemainDuration(widget);
                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading metadata or converting is logged, and the widget
                // counts as 0, so one bad widget does not stop the pass over the rest of the
                // program.
                NLogHelper.LogError($"兼容处理：分页每页时长转换失败，媒体 {widget.Name} (UUID: {widget.Uuid})", ex);
            }

            return 0;
        }

        private static int NormalizeRichTextPageSwitchRemainDuration(WidgetData widget)
        {
            var metaData = widget.GetMetadata<RichTextInfo>();
            // A missing metadata object, Content or DisplayStyle passes null on, which counts as
            // 0.
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, metaData?.Content?.DisplayStyle);
        }

        private static int NormalizeTablePageSwitchRemainDuration(WidgetData widget)
        {
            DisplayStyle displayStyle;
            // A TABLE widget whose OriginalType is DATABASE keeps its settings in DataBaseInfos
            // metadata, so the metadata layout is chosen by OriginalType rather than Type.
            if (widget.OriginalType == MediaTypeEnum.DATABASE.ToString())
            {
                var dataBaseInfo = widget.GetMetadata<DataBaseInfos>();
                displayStyle = dataBaseInfo?.Content?.DisplayStyle;
            }
            else
            {
                var tableInfo = widget.GetMetadata<TableInfo>();
                displayStyle = tableInfo?.Content?.DisplayStyle;
            }

            var attributes = displayStyle?.PageSwitchAttributes;
            // This path makes no switching-type check: any PageSwitchAttributes found is
            // converted, whereas the other handlers first require a page-switch display type.
            return attributes != null ? NormalizePageSwitchRemainDuration(widget, attributes) : 0;
        }

        private static int NormalizeDataBasePageSwitchRemainDuration(WidgetData widget)
        {
            var metaData = widget.GetMetadata<DataBaseInfos>();
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, metaData?.Content?.DisplayStyle);
        }

        private static int NormalizeRealTimePageSwitchRemainDuration(WidgetData widget)
        {
            var metaData = widget.GetMetadata<RealTimeMediaInfo>();
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, metaData?.DisplayStyle);
        }

        private static int NormalizeRssPageSwitchRemainDuration(WidgetData widget)
        {
            var metaData = widget.GetMetadata<RssMediaInfo>();
            return NormalizeDisplayStylePageSwitchRemainDuration(widget, metaData?.DisplayStyle);
        }

        private static int NormalizeColorfulTextPageSwitchRemainDuration(WidgetData widget)
        {
            var metaData = widget.GetMetadata<ColorfulTextMediaInfo>();
            // Conversion needs the attributes plus a page-switch type on either the media itself
            // or its ContentInfo.
            if (metaData?.ContentInfo?.PageSwitchAttributes == null)
                return 0;
            if (!IsPageSwitchType(metaData.Type) && !IsPageSwitchType(metaData.ContentInfo.Type))
                return 0;

            return NormalizePageSwitchRemainDuration(widget, metaData.ContentInfo.PageSwitchAttributes);
        }

        private static int NormalizeOfficePageSwitchRemainDuration(WidgetData widget)
        {
            var officeData = widget.GetMetadata<OfficeData>();
            if (officeData == null || !IsPageSwitchType(officeData.Type))
                return 0;

            // Office media use their own field and a lower threshold. Values 1 to 99 count as
            // seconds, so 5 becomes 5000. Zero, negative values and values of 100 or more are left
            // as they are and count 0.
            long oldValue = officeData.OnePageDuration;
            // 只有合理的数值才进行转换（<100秒），避免对已转换的毫秒值重复转换
            if (oldValue > 0 && oldValue < 100)
            {
                officeData.OnePageDuration = oldValue * 1000;  // 秒 -> 毫秒
                NLogHelper.LogDebug($"兼容处理：Office媒体 {widget.Name} (UUID: {widget.Uuid}) 每页时长转换：{oldValue}秒 -> {officeData.OnePageDuration}毫秒");
                return 1;
            }
            return 0;
        }

        private static int NormalizeDisplayStylePageSwitchRemainDuration(WidgetData widget, DisplayStyle displayStyle)
        {
            // A style that is not a page-switch type keeps its value even when attributes exist.
            if (displayStyle?.PageSwitchAttributes == null || !IsPageSwitchType(displayStyle.Type))
                return 0;

            return NormalizePageSwitchRemainDuration(widget, displayStyle.PageSwitchAttributes);
        }

        private static int NormalizePageSwitchRemainDuration(WidgetData widget, PageSwitchAttributes pageSwitchAttributes)
        {
            // Values 1 to 999 count as seconds, so 10 becomes 10000. A value of 1000 or more is
            // taken to be milliseconds already, so a second pass does not multiply again. Zero and
            // negative values are left unchanged.
            int oldValue = pageSwitchAttributes.RemainDuration;
            // 只有合理的数值才进行转换（<1000秒），避免对已转换的毫秒值重复转换
            if (oldValue > 0 && oldValue < 1000)
            {
                pageSwitchAttributes.RemainDuration = oldValue * 1000;  // 秒 -> 毫秒
                NLogHelper.LogDebug($"兼容处理：媒体 {widget.Name} (UUID: {widget.Uuid}) 分页每页时长转换：{oldValue}秒 -> {pageSwitchAttributes.RemainDuration}毫秒");
                return 1;
            }

            return 0;
        }

        private static bool IsPageSwitchType(SwitchingType switchingType)
        {
            // PAGE_SWITCH and PAGE_SWITCH_TABLE are the only switching types that get converted.
            return switchingType == SwitchingType.PAGE_SWITCH ||
                   switchingType == SwitchingType.PAGE_SWITCH_TABLE;
        }

        private static bool IsPageSwitchType(string switchingType)
        {
            // A string that fails to parse, including null, is not a page-switch type.
            return Enum.TryParse(switchingType, out SwitchingType parsedType) && IsPageSwitchType(parsedType);
        }

        
        /// <summary>
        /// 计算当前节目的播放总时长
        /// 区分节目播放规则：
        /// ① 如果节目基于【次数】，则用【各个页面的时长】相加得出该节目的总时长&相关组件中时长最长的。
        /// ② 如果节目基于【时长】，则直接使用节目时长时长计算即可
        /// </summary>
        /// <param name="playListData">播放列表数据</param>
        /// <param name="recalculateAll">是否重新计算所有页面（仅次数规则时有效）</param>
        /// <returns>节目总时长（毫秒）</returns>
        public static long GetTotalDurationByPlayListData(PlayListData playListData, bool recalculateAll = false)
        {
            // Sums the page totals; a null program or null SceneItems gives 0.
            long totalDuration = 0;
            if (playListData != null && playListData.SceneItems != null)
            {
                foreach (var item in playListData.SceneItems)
                {
                    if (item != null && item.Page != null)
                    {
                        // DURATION pages, and every page of a JT program, add their stored
                        // Duration only, with no widget reading and no RepeatCount factor. A page
                        // with a null Duration adds nothing.
                        if (IsDurationRule(item.Rules) || playListData.ProgramType.IsJtProgram())
                        {
                            if (item.Duration != null)
                                totalDuration += (long)item.Duration;
                        }
                        else
                        {
                            long pageDuration;
                            // Pages reaching here have a TIMES, TIMES_COMPLETE, blank or
                            // unrecognized rule. GetTotalDurationBySceneItem applies RepeatCount
                            // only for the first three.
                            if (recalculateAll)
                            {
                                // 完整计算：重新计算页面总时长（考虑重复次数）
                                pageDuration = GetTotalDurationBySceneItem(item);
                            }
                            else
                            {
                                // 快速模式：优先使用已保存的 CalculatedDuration，
                                // 只有当 CalculatedDuration 无效时才调用完整计算
                                // AI picture-mode pages always take the full path, which is only
                                // the guard and counts at least one play, so the total is the same
                                // on every call.
                                if (!item.IsAiBeautifyPictureMode && item.CalculatedDuration.HasValue && item.CalculatedDuration.Value > 0)
                                {
                                    // The fast path multiplies the cached per-play value by
                                    // RepeatCount without reading widgets: 15000 × 3 gives 45000.
                                    // It runs for any other non-DURATION page, and widgets are not
                                    // normalized on this path.
                                    pageDuration = item.CalculatedDuration.Value * item.RepeatCount;
                                }
                                else
                                {
                                    // Used when CalculatedDuration is missing or 0, and always for
                                    // AI picture-mode pages. This call also refreshes
                                    // CalculatedDuration and may rewrite widgets.
                                    pageDuration = GetTotalDurationBySceneItem(item);
                                }
                            }

                            totalDuration += pageDuration;
                        }
                    }
                }
            }

            return totalDuration;
        }

        /// <summary>
        /// 计算单个播放项（节目中的一页内容）的播放总时长
        /// 根据播放规则（内置次数/时长）来计算最终的播放时长：
        /// ① 当规则为内置次数模式时 =&gt; 单页播放时长 = 取内部所有组件中播放时长最大的那个组件播放时长 × 当前播放项的播放次数 = 单页总时长
        /// ② 当规则为内置时长模式时 =&gt; 单页播放时长 = 取页面上设置的播放时长 & 当前播放项的播放次数 = 单页总时长
        /// </summary>
        /// <param name="item">播放项（包含页面内容和播放规则）</param>
        /// <returns>单页总播放时长（毫秒）</returns>
        public static long GetTotalDurationBySceneItem(SceneData item)
        {
            long totalDuration = 0;

            // The item must not be null, because the guard reads its flag directly. For AI
            // picture-mode pages the guard has already copied Duration into CalculatedDuration,
            // and widgets are never read.
            if (GuardAiBeautifyPictureModeDuration(item))
            {
                // 选中状态仅由媒体 Duration 决定，与播放规则（TIMES/DURATION）无关；仅 AI 图片模式路径走此分支，
                // 普通页在 GuardAiBeautifyPictureModeDuration 内直接返回 false，避免改变现网行为。
                if (!item.Duration.HasValue)
                {
                    return 0;
                }
                if (!IsTimesRule(item.Rules))
                {
                    return item.Duration.Value;
                }
                // Math.Max counts at least one play: Duration 600000 with RepeatCount 0 gives
                // 600000, and with RepeatCount 2 gives 1200000.
                return item.Duration.Value * Math.Max(1L, item.RepeatCount);
            }

            List<long> widgetDurations = new List<long>();
            // Unlike the AI path, RepeatCount is not raised to at least 1 here, so a RepeatCount
            // of 0 under a times rule makes the page total 0.
            long repeatCount = item.RepeatCount;

            bool useTimesRule = IsTimesRule(item.Rules);

            // 收集所有组件时长（包括容器）
            widgetDurations = CollectWidgetDurations(item);

            if (widgetDurations.Count > 0)
            {
                // 单页耗时 = max(所有组件)
                long maxDuration = widgetDurations.Max();

                // 更新页面项的计算时长
                item.CalculatedDuration = maxDuration;

                // 按规则计算总时长
                if (useTimesRule)
                {
                    // Example: a widget of 5000 and a group of 3000 + 4000 give entries [5000,
                    // 7000]. CalculatedDuration becomes 7000, and with RepeatCount 2 under a times
                    // rule the total is 14000. CalculatedDuration keeps the single-play value,
                    // which is what the fast path in GetTotalDurationByPlayListData multiplies.
                    totalDuration = maxDuration * repeatCount;
                }
                else
                {
                    // Non-times rules, including unrecognized strings, use one play of the longest
                    // entry.
                    totalDuration = maxDuration;
                }
            }
            else
            {
                // 空组件：直接返回0
                if (useTimesRule)
                {
                    item.CalculatedDuration = 0;
                    totalDuration = 0;
                }
                else
                {
                    // 时长规则：直接返回已设置的Duration值
                    if (item.Duration != null && item.Duration.Value > 0)
                    {
                        // With no widget entries, a non-times page falls back to its own Duration.
                        // A null or non-positive Duration leaves the total at 0 and
                        // CalculatedDuration unchanged.
                        totalDuration = item.Duration.Value;
                        item.CalculatedDuration = item.Duration.Value;
                    }
                }
            }
            
            // 检查异常数据：计算时长与当前Duration不一致（仅记录，不修改）
            if (item.Duration.HasValue && item.Duration.Value != totalDuration)
            {
                // Duration is compared with the full total including RepeatCount; a mismatch is
                // only logged, and Duration is not changed here.
                NLogHelper.LogWarn($"播放时长：页面 {item.Page?.Name} 计算时长与当前 Duration 不一致，计算值: {totalDuration}ms，当前值: {item.Duration.Value}ms，差值: {Math.Abs(totalDuration - item.Duration.Value)}ms");
            }

            return totalDuration;
        }

        
        /// <summary>
        /// 核心页面时长计算逻辑（模式A和模式B都基于此方法）
        /// </summary>
        /// <param name="item">页面数据</param>
        /// <param name="isJtProgram">是否为 JT 类型节目</param>
        /// <returns>计算出的单页时长（毫秒）</returns>
        private static long CalculatePageDurationCore(SceneData item, bool isJtProgram)
        {
            if (item == null)
                return 0;

            // Jt节目不计算时长
            if (isJtProgram)
                return 0;

            if (item.Page == null)
                return 0;

            // Returns the largest entry, or 0 both when there are no entries and when every entry
            // is 0, so callers call CollectWidgetDurations again to tell these cases apart.
            // Collecting also rewrites widget repeat counts in place.
            List<long> widgetDurations = CollectWidgetDurations(item);
            if (widgetDurations.Count > 0)
            {
                // 取所有单组件及组件组时长中的最大值
                return widgetDurations.Max();
            }
            return 0;
        }

        /// <summary>
        /// AI 美化图片模式页（<see cref="SceneData.IsAiBeautifyPictureMode"/>）下按组件重算时长：
        /// 以播放列表 SceneItem 的选中 Duration 为准（如 600000 可改为 3600000），
        /// 仅将 <see cref="SceneData.CalculatedDuration"/> 与 Duration 对齐，不再按组件 max 回写 Duration。
        /// </summary>
        /// <param name="item">播放列表中的页面节点</param>
        /// <returns>true 表示已同步 CalculatedDuration，调用方应 return；其余情况返回 false。</returns>
        private static bool GuardAiBeautifyPictureModeDuration(SceneData item)
        {
            // Ordinary pages return false with nothing changed, so callers go on with the
            // widget-based calculation.
            if (!item.IsAiBeautifyPictureMode)
            {
                return false;
            }

            // CalculatedDuration follows Duration exactly, null included, so a Duration of 3600000
            // yields a CalculatedDuration of 3600000 whatever the widgets add up to.
            item.CalculatedDuration = item.Duration;
            NLogHelper.LogInfo($"播放时长（美化页守卫）：图片模式页 {item.Page?.Name} (UUID: {item.Uuid}) 不按组件重算，CalculatedDuration 同步 Duration: {item.Duration}ms");
            return true;
        }

        /// <summary>
        /// 模式A: 只计算并更新 CalculatedDuration，不修改 Duration（用户输入值）
        /// </summary>
        /// <param name="item">页面数据</param>
        /// <param name="isJtProgram">是否为 JT 类型节目</param>
        public static void RecalculatePageDurationCalcOnly(SceneData item, bool isJtProgram = false)
        {
            if (item == null)
            {
                NLogHelper.LogDebug("播放时长（模式A）：页面数据为空，无法计算");
                return;
            }

            // AI 美化图片模式页：按 SceneItem 的 Duration 直接同步，避免按内部子组件 max 重算
            if (GuardAiBeautifyPictureModeDuration(item))
            {
                return;
            }

            // Name, rule and old values are captured only for logging; a null rule is shown as
            // TIMES, but the calculation does not read the rule.
            string pageName = item.Page?.Name ?? "未知页面";
            Guid uuid = item.Uuid;
            string rules = item.Rules ?? "TIMES";
            long? oldDuration = item.Duration;
            long? oldCalcDuration = item.CalculatedDuration;

            NLogHelper.LogInfo($"播放时长（模式A）：开始计算 - 页面: {pageName} (UUID: {uuid}), 规则: {rules}, 当前Duration: {oldDuration}ms, 当前CalculatedDuration: {oldCalcDuration}ms, JT节目: {isJtProgram}");

            // 计算组件时长（核心算法）
            long calculatedDuration = CalculatePageDurationCore(item, isJtProgram);

            // Only a positive result replaces CalculatedDuration; this mode never writes Duration.
            if (calculatedDuration > 0)
            {
                // 模式A: 只更新 CalculatedDuration，不修改 Duration
                item.CalculatedDuration = calculatedDuration;
                NLogHelper.LogInfo($"播放时长（模式A）：计算完成 - 页面: {pageName} (UUID: {uuid}), CalculatedDuration: {oldCalcDuration}ms -> {calculatedDuration}ms, Duration保持不变: {oldDuration}ms");
            }
            else
            {
                // A zero result has three causes. A JT program changes nothing. A page with no
                // widget entries at all gets CalculatedDuration 0. A page whose entries are all 0,
                // such as one whose only widget is null, keeps its old CalculatedDuration.
                if (isJtProgram)
                {
                    NLogHelper.LogDebug($"播放时长（模式A）：JT 节目不根据页面组件重算 CalculatedDuration - 页面: {pageName} (UUID: {uuid})");
                }
                else if (CollectWidgetDurations(item).Count == 0)
                {
                    // 无组件即 0，避免仍显示旧值
                    item.CalculatedDuration = 0;
                    NLogHelper.LogInfo($"播放时长（模式A）：无组件，CalculatedDuration 置 0 - 页面: {pageName} (UUID: {uuid}), 旧值: {oldCalcDuration}ms");
                }
                else
                {
                    NLogHelper.LogDebug($"播放时长（模式A）：计算结果为0或无效 - 页面: {pageName} (UUID: {uuid})");
                }
            }
        }

        /// <summary>
        /// 模式B: 计算并覆盖 Duration（用户输入值），同时更新 CalculatedDuration
        /// <para>业务规则（重要）：</para>
        /// <para>1. 布局变化（增删改组件）时始终更新 CalculatedDuration</para>
        /// <para>2. 仅当计算值发生变化时才覆盖 Duration（避免保存前误覆盖用户输入）</para>
        /// <para>3. 非 TIMES 规则：仅更新 CalculatedDuration，保持用户输入的 Duration 不变</para>
        /// </summary>
        /// <param name="item">页面数据</param>
        /// <param name="isJtProgram">是否为 JT 类型节目</param>
        public static void RecalculatePageDurationAndOverride(SceneData item, bool isJtProgram = false)
        {
            if (item == null)
            {
                NLogHelper.LogDebug("播放时长（模式B）：页面数据为空，无法计算");
                return;
            }

            // AI picture-mode pages keep their chosen Duration here too and only copy it into
            // CalculatedDuration.
            if (GuardAiBeautifyPictureModeDuration(item))
            {
                return;
            }

            // 非 TIMES 规则：仅同步 CalculatedDuration，不覆盖用户输入的 Duration
            if (!IsTimesRule(item.Rules))
            {
                // Mode A runs the guard again; it returns false for any page that has already
                // passed it here.
                RecalculatePageDurationCalcOnly(item, isJtProgram);
                return;
            }

            string pageName = item.Page?.Name ?? "未知页面";
            Guid uuid = item.Uuid;
            string rules = item.Rules ?? "TIMES";
            long? oldDuration = item.Duration;
            long? oldCalcDuration = item.CalculatedDuration;

            NLogHelper.LogInfo($"播放时长（模式B）：开始计算 - 页面: {pageName} (UUID: {uuid}), 规则: {rules}, 当前Duration: {oldDuration}ms, 当前CalculatedDuration: {oldCalcDuration}ms, JT节目: {isJtProgram}");

            // 计算组件时长（核心算法）
            long calculatedDuration = CalculatePageDurationCore(item, isJtProgram);

            if (calculatedDuration > 0)
            {
                // 模式B: 布局变化时始终更新 CalculatedDuration
                bool durationChanged = false;

                // 条件1: 计算值与当前值不同（组件变化导致）
                if (calculatedDuration != oldCalcDuration)
                {
                    // The comparison is against the cached CalculatedDuration, not Duration, and a
                    // null cache always counts as changed. Example: with a cache of 10000, a user
                    // Duration of 12000 and a widget maximum still at 10000, Duration stays 12000.
                    // If a widget change raises the maximum to 15000, both fields become 15000.
                    durationChanged = true;
                    item.CalculatedDuration = calculatedDuration;
                    NLogHelper.LogInfo($"播放时长（模式B）：计算值已变化 - 页面: {pageName} (UUID: {uuid}), CalculatedDuration: {oldCalcDuration}ms -> {calculatedDuration}ms, 将覆盖Duration");
                }
                else
                {
                    // 条件2: 计算值未变化，不覆盖 Duration，保持用户输入
                    NLogHelper.LogInfo($"播放时长（模式B）：计算值未变化 - 页面: {pageName} (UUID: {uuid}), CalculatedDuration保持: {oldCalcDuration}ms, 仅布局变化，不覆盖Duration，保持用户输入: {oldDuration}ms");
                    // Returning early keeps a Duration the user entered as long as the widgets
                    // give the same value as before.
                    return;
                }

                // Duration receives the single-play maximum; the page RepeatCount is not applied
                // here.
                if (durationChanged)
                {
                    // 覆盖 Duration 字段
                    item.Duration = calculatedDuration;

                    NLogHelper.LogInfo($"播放时长（模式B）：已覆盖Duration - 页面: {pageName} (UUID: {uuid}), Duration: {oldDuration}ms -> {calculatedDuration}ms, CalculatedDuration: {oldCalcDuration}ms -> {calculatedDuration}ms");
                }
            }
            else
            {
                // 无组件且非 JT：计算得 0 时同步页面项 Duration / CalculatedDuration，避免 UI 仍显示旧有效时长
                if (!isJtProgram && CollectWidgetDurations(item).Count == 0)
                {
                    // Unlike mode A, an empty non-JT page here also has its Duration set to 0.
                    item.CalculatedDuration = 0;
                    item.Duration = 0;
                    NLogHelper.LogInfo($"播放时长（模式B）：无组件，Duration/CalculatedDuration 置 0 - 页面: {pageName} (UUID: {uuid}), 旧Duration: {oldDuration}ms, 旧CalculatedDuration: {oldCalcDuration}ms");
                }
                else
                {
                    // Collecting again here does not rewrite any widget further, because the first
                    // collection already reduced repeat counts above 1 to 1.
                    NLogHelper.LogDebug($"播放时长（模式B）：计算结果为0或无效 - 页面: {pageName} (UUID: {uuid}), JT={isJtProgram}, 组件时长条数={CollectWidgetDurations(item).Count}");
                }
            }
        }

        // ============================================================
        // 遗留方法（已废弃）- 保留用于向后兼容，请使用上述明确的模式A/模式B方法
        // ============================================================
        [Obsolete("建议使用 RecalculatePageDurationCalcOnly（模式A）或 RecalculatePageDurationAndOverride（模式B）替代，以明确是否覆盖用户输入")]
        public static void UpdateTotalDurationBySceneItem(SceneData item, bool isJtProgram = false)
        {
            // Forwards to mode B, so under a times rule this call can overwrite Duration.
            RecalculatePageDurationAndOverride(item, isJtProgram);
        }
    }
}
