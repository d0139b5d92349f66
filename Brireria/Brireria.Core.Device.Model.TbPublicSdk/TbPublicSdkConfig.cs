namespace Brireria.Core.Device.Model.TbPublicSdk;

/// <summary>
/// TB 公版 SDK 配置
/// </summary>
public class TbPublicSdkConfig
{
    /// <summary>
    /// SDK 服务是否开启
    /// </summary>
    public bool Enable { get; set; }

    /// <summary>
    /// SDK 服务端口
    /// </summary>
    public int Port { get; set; }
}
