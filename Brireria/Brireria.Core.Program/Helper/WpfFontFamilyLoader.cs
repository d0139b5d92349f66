/*
 * Routes all WPF FontFamily creation through a replaceable factory. WpfFontFamilyLoader is a
 * static facade that passes each call to whatever FontFamilyFactoryProvider.Current holds at that
 * moment, and passes name conversion to ProtocolFontNameMapper. Until SetFactory installs a
 * factory, Current is a fallback that builds fonts by name only, falling back to Arial. The
 * fallback reports every file-based operation as unavailable and logs one warning.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Media;
using Brireria.Base.Log;
using BrireriaLogModuleType = Brireria.Base.Log.LogModuleType;

namespace Brireria.Core.Program.Helper;

public static class WpfFontFamilyLoader
{
    public static FontFamily Create(string fontPath, string preferredName)
    {
        // Current is read on each call, so a factory registered later applies from the next call
        // onward.
        return FontFamilyFactoryProvider.Current.Create(fontPath, preferredName);
    }

    public static bool CanUseFile(string fontPath, string preferredName)
    {
        return FontFamilyFactoryProvider.Current.CanUseFile(fontPath, preferredName);
    }

    public static bool TryCreate(string fontPath, string preferredName, out FontFamily fontFamily)
    {
        return FontFamilyFactoryProvider.Current.TryCreate(fontPath, preferredName, out fontFamily);
    }

    public static bool TryOpen(string fontPath, out string protocolName, out FontFamily fontFamily)
    {
        return FontFamilyFactoryProvider.Current.TryOpen(fontPath, out protocolName, out fontFamily);
    }

    public static string ToProtocolName(string fontFamilyText)
    {
        return ProtocolFontNameMapper.ToProtocolName(fontFamilyText);
    }

    public static string RestoreProtocolText(string fontFamilyText)
    {
        return ProtocolFontNameMapper.RestoreProtocolText(fontFamilyText);
    }
}

public static class FontFamilyFactoryProvider
{
    /// <summary>
    /// Starts as the fallback, so calls made before registration still return results, just without
    /// binding to font files.
    /// </summary>
    private static IFontFamilyFactory _current = UnregisteredFontFamilyFactory.Instance;

    public static IFontFamilyFactory Current => _current;

    public static void SetFactory(IFontFamilyFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // An atomic swap; a null factory throws before anything is replaced. Calls that already
        // read the old factory finish with it.
        Interlocked.Exchange(ref _current, factory);
    }

    private sealed class UnregisteredFontFamilyFactory : IFontFamilyFactory
    {
        public static readonly UnregisteredFontFamilyFactory Instance = new();
        private int _warned;

        public FontFamily Create(string fontPath, string preferredName)
        {
            WarnOnce();

            // fontPath is ignored here. A null or blank name goes straight to Arial, and a name
            // that the FontFamily constructor rejects is logged and also yields Arial.
            if (!string.IsNullOrWhiteSpace(preferredName))
            {
                try
                {
                    return new FontFamily(preferredName);
                }
                catch (System.Exception ex)
                {
                    NLogHelper.LogWarn(
                        BrireriaLogModuleType.Program,
                        $"FontFamily 按名字构造失败 family={preferredName} ex={ex.GetType().Name} msg={ex.Message}");
                }
            }

            return new FontFamily("Arial");
        }

        public bool CanUseFile(string fontPath, string preferredName)
        {
            WarnOnce();
            return false;
        }

        public bool TryCreate(string fontPath, string preferredName, out FontFamily fontFamily)
        {
            WarnOnce();
            // The out value is null despite its non-nullable type, so callers must check the false
            // return before using it.
            fontFamily = null!;
            return false;
        }

        public bool TryOpen(string fontPath, out string protocolName, out FontFamily fontFamily)
        {
            WarnOnce();
            protocolName = string.Empty;
            fontFamily = null!;
            return false;
        }

        private void WarnOnce()
        {
            // Exchange returns the previous flag, so only the first call on any thread sees 0 and
            // logs; after that the warning never repeats.
            if (Interlocked.Exchange(ref _warned, 1) != 0)
            {
                return;
            }

            NLogHelper.LogWarn(BrireriaLogModuleType.Program, "IFontFamilyFactory 未注册，字体文件不会按文件绑定");
        }
    }
}
