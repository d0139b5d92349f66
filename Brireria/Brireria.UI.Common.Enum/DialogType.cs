namespace Brireria.UI.Common.Enum;

/// <summary>
/// 对话框类型：决定标题和是否带取消按钮。同一类型的几种写法取同一个值。
/// </summary>
public enum DialogType
{
    /// <summary>
    /// 确认（确定 + 取消）
    /// </summary>
    Confirm,
    Confirmation = Confirm,
    OK_CANCEL = Confirm,

    /// <summary>
    /// 警告（确定 + 取消）
    /// </summary>
    Warning,
    Warn = Warning,

    /// <summary>
    /// 询问（确定 + 取消）
    /// </summary>
    Question,
    Ask = Question,

    /// <summary>
    /// 删除确认（确定 + 取消）
    /// </summary>
    DeleteConfirm,

    /// <summary>
    /// 重命名（确定 + 取消）
    /// </summary>
    rename,

    /// <summary>
    /// 带图标的提示（确定 + 取消）
    /// </summary>
    WithImageCancel,

    /// <summary>
    /// 提示（只有确定）
    /// </summary>
    Tips,
    Ok = Tips,

    /// <summary>
    /// 带图标的提示（只有确定）
    /// </summary>
    WithImage,
}
