/*
 * Pairs a JtTrafficCipherType with a secret key as an immutable value, and None is the shared
 * instance with no cipher and an empty key.
 */
using Brireria.Core.Device.Control.JTTraffic.Crypto;

namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// Jt 设备协议加密配置快照。
    /// </summary>
    /// <remarks>
    /// 只保留加密类型与密钥两个只读字段。
    /// </remarks>
    public sealed class JtProtocolEncryptionConfig
    {
        public static readonly JtProtocolEncryptionConfig None = new JtProtocolEncryptionConfig(JtTrafficCipherType.None, string.Empty);

        public JtProtocolEncryptionConfig(JtTrafficCipherType encryptionType, string secretKey)
        {
            EncryptionType = encryptionType;
            // A null key becomes empty, so IsEnabled is false when a cipher type is set but no key
            // is given.
            SecretKey = secretKey ?? string.Empty;
        }

        public JtTrafficCipherType EncryptionType { get; }

        public string SecretKey { get; }

        public bool IsEnabled => EncryptionType != JtTrafficCipherType.None && !string.IsNullOrEmpty(SecretKey);
    }
}
