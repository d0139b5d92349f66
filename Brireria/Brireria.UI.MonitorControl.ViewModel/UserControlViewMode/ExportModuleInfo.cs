/*
 * Pairs a module's IMEI with its name as one export row, and each property carries a Description
 * attribute value.
 */
using System.ComponentModel;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary> 模块列表实体类 /// </summary>
    public class ExportModuleInfo 
    {
        [Description("ExportImei")]
        public string IMEI { get; set; }

        [Description("ExportAlias")]
        public string Name { get; set; }

        public ExportModuleInfo(string imei, string name)
        {
            IMEI = imei;
            Name = name;
        }
    }
}
