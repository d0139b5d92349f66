namespace Brireria.Base.TrackingPoint.Models.Properties;

/// <summary>
/// 节目管理埋点的属性
/// </summary>
public class ProgramManagementProperties : TrackingProperties
{
    /// <summary>
    /// success stays a bool and the rest are strings. The keys match those of the other tracking
    /// property builders.
    /// </summary>
    public ProgramManagementProperties(string operationType, string programName, string terminalType, bool success,
        string reason, string triggerType, string sourceType)
    {
        Set("operationType", operationType).Set("programName", programName).Set("terminalType", terminalType)
            .Set("success", success).Set("reason", reason).Set("triggerType", triggerType).Set("sourceType", sourceType);
    }
}
