using Brireria.Bll.Software.Upgrade;
using Brireria.Core.Device.Control.Upgrade.Online;
using Brireria.Core.Device.Model.Upgrade;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// UpgradePackageComparer.IsSame: whether the PC's online package is the one the device knows.
/// </summary>
public class UpgradePackageComparerTests
{
    private static bool IsSame(string hostVersion, string hostUrl, string deviceVersion, string deviceUrl, bool isSystemPackage) =>
        UpgradePackageComparer.IsSame(new OnlineUpgradeRequest { Version = hostVersion, Url = hostUrl },
            new VersionResult { Version = deviceVersion, Url = deviceUrl }, isSystemPackage);

    [Fact]
    public void MatchingPackages_AreTheSame()
    {
        // Same path on another host and query; a system version compared after its "V".
        Assert.True(IsSame("4.8.2", "https://a.example/pkg/4.8.2_build4533.zip?t=1", "4.8.2", "http://b.example/pkg/4.8.2_build4533.zip", false));
        Assert.True(IsSame("V4.8.2", "https://a.example/x/p.zip", "DPlayer（4.8.2.4341）V4.8.2", "https://a.example/y/p.zip", true));
    }

    [Fact]
    public void DifferentPackages_AreNot()
    {
        Assert.False(IsSame("4.8.3", "https://a.example/pkg/p.zip", "4.8.2", "https://a.example/pkg/p.zip", false));
        Assert.False(IsSame("4.8.2", "https://a.example/pkg/p.zip", "4.8.2", "https://a.example/pkg/q.zip", false));
        Assert.False(IsSame("4.8.2", " ", "4.8.2", "https://a.example/pkg/p.zip", false));
    }
}
