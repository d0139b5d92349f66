using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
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

/// <summary>
/// The inline text edit box (TextEditControl, WPF) writes the edited lines into the widget's
/// RichTextInfo and hands it, and its alignment buttons, to the text panel.
/// </summary>
public class TextPanelTests
{
    [Fact]
    public void InlineTextEdit_ConfirmAndAlignmentReachWidgetAndSave()
    {
        var widget = new WidgetData { Type = "RICH_TEXT", Metadata = new RichTextInfo() };
        var panel = new TextPropertyBaseViewModel();
        var saved = 0;
        panel.ResisterSaveCallBack(() => saved++);
        panel.SelectWidget = widget;
        var edited = new RichTextInfo();
        edited.Content.Lines.Add(new Line { Segs = { new Seg { Content = "第一行" } } });
        panel.OnConfirm()(edited);
        panel.HorAction("CENTER");
        Assert.Same(edited, widget.Metadata);
        Assert.Equal("CENTER", Assert.Single(edited.Content.TextAttributes).HorizontalAlignment);
        Assert.Equal(2, saved);
    }
}
