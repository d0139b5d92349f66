/*
 * Builds fold-screen page containers as pure arithmetic. Create picks the split by mode, the split
 * helpers divide the screen, and CreateContainer turns each rectangle into an enabled
 * WidgetContainerData. TwoFold stacks two full-width halves vertically, and ThreeFold places two
 * full-height halves side by side. Each container records the full screen size and gets a new Guid
 * on every call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Bll.Program;

/// <summary>
/// 折叠屏节目纯计算工厂：按 <see cref="FoldEditMode"/> 划分容器，绝对坐标，无副作用。
/// </summary>
public static class FoldPageLayoutFactory
{
    /// <summary>
    /// 创建折叠屏模式下的容器列表。NotFold 返回空集合。
    /// 对称 (width/2) 用整除向下取整；非对称 (width - width/2) 兜底，消除奇数宽度截断。
    /// </summary>
    public static IList<WidgetContainerData> Create(FoldEditMode mode, int width, int height)
    {
        switch (mode)
        {
            case FoldEditMode.TwoFold:
                return CreateTwoFoldContainers(width, height);
            case FoldEditMode.ThreeFold:
                return CreateThreeFoldContainers(width, height);
            default:
                // Array.Empty is read-only: adding to the returned IList for NotFold or an unknown
                // mode throws NotSupportedException.
                return Array.Empty<WidgetContainerData>();
        }
    }

    private static IList<WidgetContainerData> CreateTwoFoldContainers(int width, int height)
    {
        // For height 1081, the top container gets 540 rows and the bottom one starts at y=540 with
        // 1081-540=541 rows, so together they cover the whole height.
        int halfHeight = height / 2;
        var list = new List<WidgetContainerData>(2);
        // SetCount grows the list to two default entries so the span can write them by index. The
        // span is only valid while the list keeps this size.
        CollectionsMarshal.SetCount(list, 2);
        Span<WidgetContainerData> span = CollectionsMarshal.AsSpan(list);
        int index = 0;

        // zOrder 0 and 1 also produce the names FoldContainer1 and FoldContainer2.
        span[index] = CreateContainer(0, 0, width, halfHeight, width, height, 0);
        index++;

        span[index] = CreateContainer(0, halfHeight, width, height - halfHeight, width, height, 1);
        return list;
    }

    private static IList<WidgetContainerData> CreateThreeFoldContainers(int width, int height)
    {
        // For width 1921, the left container spans 960 columns and the right one starts at x=960
        // with width 961.
        int halfWidth = width / 2;
        var list = new List<WidgetContainerData>(2);
        CollectionsMarshal.SetCount(list, 2);
        Span<WidgetContainerData> span = CollectionsMarshal.AsSpan(list);
        int index = 0;

        span[index] = CreateContainer(0, 0, halfWidth, height, width, height, 0);
        index++;

        span[index] = CreateContainer(halfWidth, 0, width - halfWidth, height, width, height, 1);
        return list;
    }

    private static WidgetContainerData CreateContainer(int x, int y, int w, int h, int screenW, int screenH, int zOrder)
    {
        // The nested Layout initializer assigns into the Layout instance the container already
        // holds rather than creating one, so Layout must be non-null after construction.
        var container = new WidgetContainerData
        {
            Uuid = Guid.NewGuid(),
            Enable = true,
            ZOrder = zOrder,
            Name = $"FoldContainer{zOrder + 1}",
            Layout =
            {
                screenWidth = screenW,
                screenHeight = screenH
            }
        };
        // Position and size are absolute pixel values on the full screen, converted to text for
        // Setxyzwh.
        container.Layout.Setxyzwh(x.ToString(), y.ToString(), w.ToString(), h.ToString());
        return container;
    }
}
