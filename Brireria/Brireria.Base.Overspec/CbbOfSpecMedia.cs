/*
 * Wraps the native SpecMedia library. Each method passes its arguments to the matching
 * SpecMediaLibrary call, hands over callback.Invoke as the library's callback, and returns the
 * library's int result unchanged, so results reach the caller only through that callback.
 */
using SpecMedia;

namespace Brireria.Base.Overspec;

/// <summary>
/// 超规格媒体库（解析、规格判定、转码、旋转、拆分检查）的封装。结果通过回调给出：
/// code 为 0 表示成功，res 指向 UTF-8 文本（JSON 或进度百分比），只在回调内有效。
/// </summary>
public class CbbOfSpecMedia
{
    /// <summary>
    /// Because res is only valid during the call, copy the UTF-8 text into a managed string inside
    /// the callback before keeping or using it later.
    /// </summary>
    public delegate void CbbCallback(int code, IntPtr res);

    /// <summary>
    /// Shared instance created when the type is initialized; the class holds no fields, so any
    /// instance behaves the same.
    /// </summary>
    public static CbbOfSpecMedia Instance { get; } = new CbbOfSpecMedia();

    /// <summary>
    /// 解析视频信息，结果为 {"mediaInfo":{...}}
    /// </summary>
    public int nGetSpecMediaInfoParseExp(string mediaPath, CbbCallback callback) =>
        SpecMediaLibrary.GetSpecMediaInfoParseExp(mediaPath, callback.Invoke);

    /// <summary>
    /// 规格判定：输入节目的视频信息 JSON，结果为带 OverSpec、转码目标与窗口吞吐的同一结构
    /// </summary>
    public int nOverSpecProgramRulingExp(string programJson, CbbCallback callback) =>
        SpecMediaLibrary.OverSpecProgramRulingExp(programJson, callback.Invoke);

    /// <summary>
    /// 转码，回调多次报告进度百分比，"100" 为完成
    /// </summary>
    public int nSpecMediaTranscodingExp(string requestJson, CbbCallback callback) =>
        SpecMediaLibrary.SpecMediaTranscodingExp(requestJson, callback.Invoke);

    /// <summary>
    /// Forwards the cancel flag unchanged; the outcome comes through the callback like the other
    /// calls.
    /// </summary>
    public int nCancelMediaTranscoding(bool cancel, CbbCallback callback) =>
        SpecMediaLibrary.CancelMediaTranscoding(cancel, callback.Invoke);

    /// <summary>
    /// 旋转视频写到 outputPath，返回 0 为成功
    /// </summary>
    public int nRotateVideoExp(string inputPath, int angle, int mode, string outputPath, CbbCallback callback) =>
        SpecMediaLibrary.RotateVideoExp(inputPath, angle, mode, outputPath, callback.Invoke);

    /// <summary>
    /// 拆分检查：输入 {"mediaInfo":{...}}，结果为拆分前要缩放到的视频信息
    /// </summary>
    public int nCheckSplitVideoMediaInfo(string mediaInfoJson, CbbCallback callback) =>
        SpecMediaLibrary.CheckSplitVideoMediaInfo(mediaInfoJson, callback.Invoke);
}
