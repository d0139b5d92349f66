/*
 * Signs in to the cloud service by user name and stores the returned account in
 * CommonAppConfig.CloudUserInfo, whose token TemplateService sends as a bearer header. It then
 * resumes persisted AI beautify work. Only a missing user or an empty token counts as failure. An
 * error while resuming is logged and does not change the true result.
 */
using Brireria.Base.Log;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Core.AiCommon.Api;
using Config;

namespace Brireria.BLL.Cloud.Login;

/// <summary>
/// 云账号登录。登录成功后记下账号与令牌，再续接上次运行留下的 AI 美化任务。
/// </summary>
public class CloudLoginBLL
{
    public async Task<bool> SignInAsync(string userName, CancellationToken cancellationToken = default)
    {
        var (user, error) = await new AiCommonGateway().SignInAsync(userName, cancellationToken).ConfigureAwait(false);
        if (user == null || string.IsNullOrEmpty(user.Token))
        {
            NLogHelper.LogWarn(LogModuleType.AI, $"云账号登录失败 user={userName} code={error?.Code} message={error?.MessageKey}");
            return false;
        }
        CommonAppConfig.CloudUserInfo = user;
        NLogHelper.LogInfo(LogModuleType.AI, $"云账号登录成功 user={user.UserName}");

        var aiTask = AiBeautifyServices.Task;
        // AiBeautifyServices.Task may be null; sign-in then succeeds without resuming anything.
        if (aiTask != null)
        {
            try
            {
                await aiTask.ResumePersistedAfterLoginAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】登录后续接任务失败", ex);
            }
        }
        return true;
    }
}
