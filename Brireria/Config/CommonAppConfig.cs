namespace Config;

/// <summary>
/// 程序运行时的全局设置
/// </summary>
public static class CommonAppConfig
{
    private static LanguageType _appCurrentLanguage = LanguageType.zh_CN;

    /// <summary>
    /// 当前界面语言变化时通知
    /// </summary>
    public static event EventHandler<LanguageType>? AppLanguageChanged;

    public static LanguageType AppCurrentLanguage
    {
        get => _appCurrentLanguage;
        set
        {
            if (_appCurrentLanguage == value)
                return;
            _appCurrentLanguage = value;
            AppLanguageChanged?.Invoke(null, value);
        }
    }
}
