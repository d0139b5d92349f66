namespace Config;

/// <summary>
/// 界面主题（随程序发的样式只有一套）
/// </summary>
public enum AppThemeType
{
    Light,
}
