/*
 * Contract for building WPF FontFamily objects from font files. Nothing in this file implements
 * it.
 */
using System.Windows.Media;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 按字体文件构造 WPF 字体（由界面层注册实现）
/// </summary>
public interface IFontFamilyFactory
{
    FontFamily Create(string fontPath, string preferredName);

    bool CanUseFile(string fontPath, string preferredName);

    bool TryCreate(string fontPath, string preferredName, out FontFamily fontFamily);

    bool TryOpen(string fontPath, out string protocolName, out FontFamily fontFamily);
}
