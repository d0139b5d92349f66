/*
 * Wraps regex matching and replacing so that a failure, such as an invalid pattern or a match that
 * times out, is logged and turned into a fallback result instead of an exception reaching the
 * caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using Brireria.Base.Log;

namespace Brireria.Base.Utils.Helper;
/// <summary>
/// 正则辅助类
/// </summary>
public static class RegexHelper
{
    public static bool IsTryMatch(string str, [StringSyntax(StringSyntaxAttribute.Regex, "options")] string pattern, RegexOptions options = RegexOptions.None)
    {
        try
        {
            // The one-second timeout bounds backtracking; a timeout throws into the catch below
            // and gives false.
            return Regex.IsMatch(str, pattern, options, TimeSpan.FromSeconds(1));
        }
        catch (Exception e)
        {
            NLogHelper.LogError("RegexHelper IsTryMatch", e);
            return false;
        }
    }
    
    public static string TryReplace(string input, [StringSyntax(StringSyntaxAttribute.Regex, "options")]string pattern,
        string replacement, RegexOptions options = RegexOptions.None)
    {
        try
        {
            return Regex.Replace(input, pattern, replacement, options, TimeSpan.FromSeconds(1));
        }
        catch (Exception e)
        {
            NLogHelper.LogError("RegexHelper TryReplace", e);
            // On failure the input comes back unchanged, so a failed replace looks the same as one
            // that found no match.
            return input;
        }
    }
    
}
public static class RegexExtension
{
    public static bool IsTryMatch(this Regex regex, string str)
    {
        try
        {
            // No timeout is passed here, so the Regex instance's own match timeout applies.
            return regex.IsMatch(str);
        }
        catch (Exception e)
        {
            NLogHelper.LogError("RegexExtension IsTryMatch", e);
            return false;
        }
    }
    
}
