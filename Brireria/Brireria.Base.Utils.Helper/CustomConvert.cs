using System;
using System.Globalization;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 不抛异常的类型转换
/// </summary>
public static class CustomConvert
{
    /// <summary>
    /// 转为 double，无法转换时为 0
    /// </summary>
    public static double ToDouble(string value)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0d;
    }
}
