using Brireria.Base.Utils.Models.Enum;
using Brireria.UI.Program.ViewModel.BottomTab;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// The media library (MediaListControlViewModel over the MediaStore table): import, the image-only
/// filter, select all and delete. The grid's keys, box selection and the drag onto the canvas
/// (TabItemDragHandler, the editor's drop) are traced.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class MediaLibraryTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    [Fact]
    public void MediaLibrary_ImportFilterSelectAllAndDelete()
    {
        var files = new[] { "a.png", "b.mp4", "c.txt" }.Select(n => Path.Combine(_folder.Path, n)).ToList();
        files.ForEach(f => File.WriteAllText(f, f));
        Assert.Equal(2, MediaListControlViewModel.ImportFiles(files).Count);

        var library = new MediaListControlViewModel { UnsupportedFileTypes = [MediaStoreType.Video] };
        library.OnRefreshList();
        Assert.Equal([MediaStoreType.Picture, MediaStoreType.Video], library.MediaItems.Select(x => x.ItemData.FileExtendType).Order());
        Assert.False(library.MediaItems.Single(x => x.ItemData.FileExtendType == MediaStoreType.Video).ItemData.CanAddToScreen);

        var images = new MediaListControlViewModel { IsImageOnly = true };
        images.OnRefreshList();
        Assert.Equal("a.png", Assert.Single(images.MediaItems).ItemData.FileName);

        library.SelectAll();
        library.DeleteKey();
        Assert.Empty(library.MediaItems);
        images.OnRefreshList();
        Assert.Empty(images.MediaItems);
    }

    public void Dispose() => _folder.Dispose();
}
