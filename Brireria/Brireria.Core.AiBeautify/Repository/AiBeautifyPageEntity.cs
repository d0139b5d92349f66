/*
 * One AiBeautifyPage row, holding a page's AI feature status, task id, revert flag, notification
 * state and page image MD5 under a composite key. The key has a private setter and is filled only
 * by PrepareForPersist from PlayListUuid, PageUuid and Kind, so those three must be set first.
 */
using System;
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;
using Dapper;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.Log;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Core.AiBeautify.Repository
{
    [Serializable]
    public class AiBeautifyPageEntity : DBBaseEntity
    {
        /// <summary>主键：PlayListUuid_PageUuid_Kind，经 <see cref="AiBeautifyPageKey.Make"/>。</summary>
        [Key]
        public string PlayListUuid_PageUuid { get; private set; } = string.Empty;

        /// <summary>节目 UUID（列表按节目与种类过滤时用）。</summary>
        public string PlayListUuid { get; set; } = string.Empty;

        /// <summary>页 UUID。</summary>
        public string PageUuid { get; set; } = string.Empty;

        /// <summary>语义种类列（与主键分列冗余）。</summary>
        public AiPageFeatureKind Kind { get; set; }

        public string TaskId { get; set; }

        public BeautifyStatus BeautifyStatus { get; set; }

        public int CanRevertToOriginal { get; set; }

        /// <summary>页图片 MD5（小写 hex）。</summary>
        public string PageImageMd5 { get; set; }

        /// <summary>AI 美化完成（Ready/Failed）后的未读/已读。美化中/待提交/回滚美化中/取消等为 None。</summary>
        public AiNotifyState AiNotifyState { get; set; }

        /// <summary>
        /// Call this after changing PlayListUuid, PageUuid or Kind; Make throws if either id is
        /// blank.
        /// </summary>
        public void PrepareForPersist()
        {
            PlayListUuid_PageUuid = AiBeautifyPageKey.Make(PlayListUuid, PageUuid, Kind);
        }
    }
}
