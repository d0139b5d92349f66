using Config.Models;

namespace Config;

/// <summary>
/// 程序运行时的全局设置
/// </summary>
public static class CommonAppConfig
{
    private static LanguageType _appCurrentLanguage = LanguageType.zh_CN;
    private static AppThemeType _appCurrentThemeType = AppThemeType.Light;
    private static CloudUserInfo? _cloudUserInfo;

    /// <summary>
    /// 界面语言切换后触发
    /// </summary>
    public static event EventHandler<LanguageType>? AppLanguageChanged;

    /// <summary>
    /// 界面主题切换后触发
    /// </summary>
    public static event EventHandler<AppThemeType>? AppThemeTypeChanged;

    /// <summary>
    /// 登录的云账号变化后触发（退出登录时为 null）
    /// </summary>
    public static event EventHandler<CloudUserInfo?>? CloudUserInfoChanged;

    /// <summary>
    /// AI 生成的素材发布时是否带 AI 水印
    /// </summary>
    public static bool AiWatermarkEnabled { get; set; } = true;

    /// <summary>
    /// AI 水印位置：0 左上，1 右上，2 左下，3 右下
    /// </summary>
    public static int AiWatermarkPosition { get; set; } = 3;

    /// <summary>
    /// 当前界面语言
    /// </summary>
    public static LanguageType AppCurrentLanguage
    {
        get => _appCurrentLanguage;
        set
        {
            if (_appCurrentLanguage == value) return;
            _appCurrentLanguage = value;
            AppLanguageChanged?.Invoke(null, value);
        }
    }

    /// <summary>
    /// 当前界面主题
    /// </summary>
    public static AppThemeType AppCurrentThemeType
    {
        get => _appCurrentThemeType;
        set
        {
            if (_appCurrentThemeType == value) return;
            _appCurrentThemeType = value;
            AppThemeTypeChanged?.Invoke(null, value);
        }
    }

    /// <summary>
    /// 当前登录的云账号，未登录为 null
    /// </summary>
    public static CloudUserInfo? CloudUserInfo
    {
        get => _cloudUserInfo;
        set
        {
            if (ReferenceEquals(_cloudUserInfo, value)) return;
            _cloudUserInfo = value;
            CloudUserInfoChanged?.Invoke(null, value);
        }
    }

    /// <summary>
    /// 当前所在模块（主窗口模块栏切换）
    /// </summary>
    public static AppWorkModel AppCurrentWorkModel { get; set; } = AppWorkModel.Program;

    /// <summary>
    /// 是否以高级权限登录
    /// </summary>
    public static bool IsHighLevelLogin { get; set; }

    /// <summary>
    /// 数字时钟语言代码（ZH、TW、EN）对应的语言，不认识的为 ZH
    /// </summary>
    public static Brireria.Core.Program.Models.Enums.ClockLanguageType GetLanguageByStr(string language) =>
        Enum.TryParse(language, true, out Brireria.Core.Program.Models.Enums.ClockLanguageType value) ? value : default;
}
