/*
 * This is the command-file root. Both lists start empty, so a file with no exports or logins is
 * written with [] instead of null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace Brireria.Core.Program.Models.JsonModel.USBProgram;

/// <summary>
/// U 盘导出目录里的命令文件（command.json）：导出的节目与排期，以及设备的登录信息
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class USBProgramJsonModel
{
    public List<ProgramInfo> ProgramInfos { get; set; } = new List<ProgramInfo>();

    public List<AuthenticUserInfo> AuthenticUserInfos { get; set; } = new List<AuthenticUserInfo>();
}
