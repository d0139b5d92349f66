/*
 * Reports one PublishMediaType event named "Publish" carrying the program name and the page list
 * as given, built in the factory passed to TryTrack.
 */
using Brireria.Base.TrackingPoint.Models.Properties;

namespace Brireria.Base.TrackingPoint.Helper;

/// <summary>
/// 发布节目时按页上报时长和重复次数
/// </summary>
public static class PublishMediaTypeTrackingHelper
{
    public static void TrackOnPublish(string programName, List<PublishPageMediaTrackItem> pages) =>
        TrackingPointManager.Instance.TryTrack("PublishMediaType", "Publish", () => new TrackingProperties()
            .Set("programName", programName).Set("pages", pages));
}
