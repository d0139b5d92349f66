/*
 * Static checks for WiFi sub-board handling: whether a device's config reports a WiFi module, and
 * whether a detection result means the module is absent or present.
 */
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device;

public static class WifiSubBoardSupport
{
    public static bool IsDetectionSupported(DeviceModel? device)
    {
        // A null anywhere along the chain, or a missing flag, gives false.
        return device?.SFConfig?.ConfigInfo?.Network?.WiFiModuleExist == true;
    }

    public static bool IsModuleNotExistedError(int code)
    {
        return code == 19;
    }

    public static bool IsModuleNotInstalledDetectionResult(bool isSuccess, int code, bool? isExisted)
    {
        // Absent means detection succeeded and reported no module, or failed with code 19; a
        // success with a null existence flag counts as neither absent nor present.
        return (isSuccess && isExisted == false) || (!isSuccess && IsModuleNotExistedError(code));
    }

    public static bool IsModulePresentDetectionResult(bool isSuccess, bool? isExisted)
    {
        return isSuccess && isExisted == true;
    }
}
