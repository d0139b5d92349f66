using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Program.Models;
using Config;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The editor's custom layouts (PlayListEditViewModel.6: AddToLayoutBorders, DeleteFromLayoutBorders,
/// InitCustomLayoutBorder) rewrite and read CommonFolderHelper.LayoutBorderPath as below; the name
/// prompt and the view's grid are traced. The dynamic border takes its styles from the shipped
/// pattern images (PlayListEditViewModel.14: SetPatternBorder).
/// </summary>
[Collection(DataDirCollection.Name)]
public class LayoutAndBorderTests
{
    [Fact]
    public void CustomLayoutFile_SaveReadBackDelete()
    {
        var layouts = new List<LayoutBorderModel>
        {
            new() { Name = "两栏", LayoutBorders = [new() { PercentWidth = 50, PercentHeight = 100 }, new() { PercentX = 50, PercentWidth = 50, PercentHeight = 100 }] },
            new() { Name = "整屏", LayoutBorders = [new() { PercentWidth = 100, PercentHeight = 100 }] },
        };
        File.WriteAllText(CommonFolderHelper.LayoutBorderPath, iJsonConvert.SerializeObject(layouts));
        var read = iJsonConvert.DeserializeObject<List<LayoutBorderModel>>(File.ReadAllText(CommonFolderHelper.LayoutBorderPath))!;
        Assert.StartsWith(CommonFolderHelper.ConfigFolder, CommonFolderHelper.LayoutBorderPath);
        Assert.Equal(50, read[0].LayoutBorders[1].PercentX);

        read.RemoveAt(0);
        File.WriteAllText(CommonFolderHelper.LayoutBorderPath, iJsonConvert.SerializeObject(read));
        var left = iJsonConvert.DeserializeObject<List<LayoutBorderModel>>(File.ReadAllText(CommonFolderHelper.LayoutBorderPath))!;
        Assert.Equal("整屏", Assert.Single(left).Name);
    }

    [Fact]
    public void Borders_PatternStylesComeFromShippedImages()
    {
        var pattern = Assert.Single(MemberValue.PatternBorderStyles, p => p.Mvalue == 7);
        Assert.True(File.Exists(pattern.ImagePath));
        Assert.Equal(8, pattern.PatternBorderWidth);
        Assert.True(PatternBorderCatalog.TryGetByMvalue(8, out var meta) && meta.BorderWidth == 6);
    }
}
