namespace Brireria.Bll.Device.Control;

/// <summary>
/// 折叠方式，取值与设备的 foldSpecialMode 相同
/// </summary>
public enum FoldWay
{
    Close = 0,
    TwoFold = 1,
    ThreeFold = 2,
}

/// <summary>
/// 折叠屏面板上的设置
/// </summary>
public class FoldScreenUiState
{
    public FoldWay FoldWay { get; set; }

    public bool MonitorIo { get; set; }
}
