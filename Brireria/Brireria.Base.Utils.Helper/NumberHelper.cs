using System;
using System.Security.Cryptography;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 用于生成随机数
/// </summary>
public static class NumberHelper
{
    /// <summary>
    /// 生成随机数
    /// </summary>
    /// <param name="minValue"></param>
    /// <param name="maxValue"></param>
    /// <returns></returns>
    public static int GenerateSecureRandomNumber(int minValue, int maxValue)
    {
        using (var rng = RandomNumberGenerator.Create())
        {
            // 使用 RandomNumberGenerator 的 GetBytes 方法来获取随机字节
            var randomNumberBytes = new byte[4];
            rng.GetBytes(randomNumberBytes);

            // 将随机字节转换为整数
            var randomInt = BitConverter.ToInt32(randomNumberBytes, 0);

            // 将随机整数映射到指定范围内
            var myRandomNumber = Math.Abs(randomInt % (maxValue - minValue)) + minValue;
            // Result lies in [minValue, maxValue); for 10 and 20, a random -37 gives |-37 % 10| +
            // 10 = 17. Equal bounds throw DivideByZeroException.
            return myRandomNumber;
        }
    }
}
