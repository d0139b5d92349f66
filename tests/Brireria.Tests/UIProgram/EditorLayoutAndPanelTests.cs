using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The editor's custom layouts (PlayListEditViewModel.Layouts: AddToLayoutBorders, DeleteFromLayoutBorders,
/// InitCustomLayoutBorder: CommonFolderHelper.LayoutBorderPath, through TaskAsyncHelper.Run and the
/// name prompt) are traced. The dynamic border takes its styles from the shipped pattern images
/// (PlayListEditViewModel.Borders: SetPatternBorder).
/// </summary>
[Collection(DataDirCollection.Name)]
public class LayoutAndBorderTests
{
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
