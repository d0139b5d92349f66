/*
 * Builds the composite string key shared by the entity and repository, joining the two ids and the
 * kind's integer value with underscores.
 */
using System;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Core.AiBeautify.Repository
{
    /// <summary>
    /// 主键组合：PlayListUuid_PageUuid_Kind，三段式，末段为 kind 的 ASCII 数字。
    /// </summary>
    public static class AiBeautifyPageKey
    {
        public const char Separator = '_';

        public static string Make(string playListUuid, string pageUuid, AiPageFeatureKind kind)
        {
            if (string.IsNullOrWhiteSpace(playListUuid))
                throw new ArgumentException("节目 UUID 不能为空。", nameof(playListUuid));
            if (string.IsNullOrWhiteSpace(pageUuid))
                throw new ArgumentException("页 UUID 不能为空。", nameof(pageUuid));
            // For ids A and B and a kind whose value is 2, the key is A_B_2; blank ids throw
            // before anything is joined.
            return playListUuid + Separator + pageUuid + Separator + ((int)kind).ToString();
        }

        /// <summary>Beautify 主键，兼容现有美化调用面。</summary>
        public static string Make(string playListUuid, string pageUuid)
        {
            return Make(playListUuid, pageUuid, AiPageFeatureKind.Beautify);
        }
    }
}
