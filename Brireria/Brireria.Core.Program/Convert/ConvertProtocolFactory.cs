/*
 * Chooses the publish-protocol converter for a device. The switch has only a discard arm, so every
 * ProtocolType, including Unknown, yields a CommonConvertProtocol. CommonConvertProtocol adds
 * nothing to BaseConvertProtocol.
 */
namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 设备的发布协议类型
    /// </summary>
    public enum ProtocolType
    {
        /// <summary>
        /// 未指明：通用发布协议
        /// </summary>
        Unknown,
    }

    /// <summary>
    /// 按协议类型取协议转换器
    /// </summary>
    public static class ConvertProtocolFactory
    {
        /// <summary>
        /// Each call creates a new converter, so callers never share one instance.
        /// </summary>
        public static BaseConvertProtocol CreateProtocolConvert(ProtocolType protocolType = ProtocolType.Unknown)
        {
            return protocolType switch
            {
                _ => new CommonConvertProtocol(),
            };
        }
    }

    /// <summary>
    /// 通用发布协议转换器
    /// </summary>
    public class CommonConvertProtocol : BaseConvertProtocol
    {
    }
}
