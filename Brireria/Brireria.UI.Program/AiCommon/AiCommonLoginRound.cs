/*
 * Checks login before AI features. It returns true when the cloud token is non-empty. Otherwise it
 * shows a warning, starts a sign-in with the Windows user name without waiting for it, and returns
 * false, so the caller should stop.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.BLL.Cloud.Login;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Config;

namespace Brireria.UI.Program.AiCommon;

/// <summary>AI 功能前的登录检查：未登录云账号时提示，并以本机用户重新登录</summary>
public class AiCommonLoginRound
{
    public bool EnsureLoggedInOrPrompt()
    {
        if (!string.IsNullOrEmpty(CommonAppConfig.CloudUserInfo?.Token))
        {
            return true;
        }
        ResultBox.Instance.ShowResult("AiCommon_LoginRequired".GetResource(), ResultType.Warning);
        _ = NormalSingleton<CloudLoginBLL>.Instance.SignInAsync(Environment.UserName);
        return false;
    }
}
