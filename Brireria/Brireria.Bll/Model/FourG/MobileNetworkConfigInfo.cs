/*
 * A mutable snapshot of a 4G module's settings: flight mode, mobile data, roaming and the list of
 * available APNs, all set through the constructor. The APN in use, ApnInfo, is not a constructor
 * argument and stays null until it is assigned.
 */
using System.Collections.ObjectModel;
using Brireria.Core.Device.Control.NetWork.model;

namespace Brireria.Bll.Model.FourG;

/// <summary>
/// 4G 配置：飞行模式、移动数据、漫游与 APN
/// </summary>
public class MobileNetworkConfigInfo
{
    public MobileNetworkConfigInfo(bool flightModeEnable, bool isMobileDataOpen, bool singleLevel, bool dataRoamingState, ObservableCollection<ApnInfo> apnInfos)
    {
        FlightModeEnable = flightModeEnable;
        IsMobileDataOpen = isMobileDataOpen;
        SingleLevel = singleLevel;
        DataRoamingState = dataRoamingState;
        // The collection is stored by reference, not copied, so later changes made by the caller
        // show up here.
        ApnInfos = apnInfos;
    }

    public bool FlightModeEnable { get; set; }

    /// <summary>
    /// 移动数据开关
    /// </summary>
    public bool IsMobileDataOpen { get; set; }

    public bool SingleLevel { get; set; }

    /// <summary>
    /// 数据漫游开关
    /// </summary>
    public bool DataRoamingState { get; set; }

    public ObservableCollection<ApnInfo> ApnInfos { get; set; }

    /// <summary>
    /// 当前使用的 APN
    /// </summary>
    public ApnInfo? ApnInfo { get; set; }
}
