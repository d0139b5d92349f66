namespace brireria.Core.Device.Control.NetWork;

/// <summary>
/// AP 热点账号
/// </summary>
public class WifiApDescription
{
    public WifiApDescription()
    {
    }

    public WifiApDescription(string aliasName, string password)
    {
        AliasName = aliasName;
        Password = password;
    }

    /// <summary>
    /// 热点名称
    /// </summary>
    public string AliasName { get; set; }

    public string Password { get; set; }

    /// <summary>
    /// 热点名称后缀
    /// </summary>
    public string Suffix { get; set; }

    /// <summary>
    /// 频道，0 为自动
    /// </summary>
    public int ChannelId { get; set; }
}

/// <summary>
/// AP 的通电和掉电模式
/// </summary>
public class ApPowerInfo
{
    public ApPowerInfo()
    {
    }

    public ApPowerInfo(int value)
    {
        this.value = value;
    }

    public int value { get; set; }
}

/// <summary>
/// AP 开关状态
/// </summary>
public class APStatu
{
    public bool enable { get; set; }
}

/// <summary>
/// AP 墙插接口状态
/// </summary>
public class ApWallStatu
{
    public bool state { get; set; }
}
