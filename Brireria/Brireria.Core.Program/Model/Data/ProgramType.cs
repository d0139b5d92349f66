namespace Brireria.Core.Program.Model.Data;

/// <summary>
/// 节目类型，存为 Playlist.ProgramType 的整数。同一类的几种写法为同值成员。
/// </summary>
public enum ProgramType
{
    /// <summary>
    /// 普通节目
    /// </summary>
    PLAYLIST = 1,
    PlayList = PLAYLIST,
    Normal = PLAYLIST,
    Srceen = PLAYLIST,

    /// <summary>
    /// 交通屏（JT）节目
    /// </summary>
    JtProgram = 2,
    JT = JtProgram,
    TransportMedia = JtProgram,
    Line = JtProgram,
}
