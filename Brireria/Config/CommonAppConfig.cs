using Config.Models;

namespace Config;

/// <summary>
/// 程序运行时的全局设置
/// </summary>
public static class CommonAppConfig
{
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
    public static LanguageType AppCurrentLanguage { get; set; } = LanguageType.zh_CN;

    /// <summary>
    /// 当前登录的云账号，未登录为 null
    /// </summary>
    public static CloudUserInfo? CloudUserInfo { get; set; }
}
