/*
 * Drives OverspecManager over MP4 and PNG files written into a fresh temporary data folder. It
 * decides whether a USB export needs transcoding or rotation, transcodes an over-size video and
 * reuses the result, picks up a converted copy of a large picture, and holds a publish at the
 * shared transcoding gate. Outcomes are read back from the widget's changed sources and size.
 */
using System.IO;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.Publish;
using Brireria.Core.TaskCenter;
using Config;
using Xunit;

namespace Brireria.Tests.Program;

/// <summary>
/// Over-spec preparation before publish or USB export, over the engine stand-in.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class OverspecTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its
    /// own folder.
    /// </summary>
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// A device whose play-manager settings are left at their defaults; every over-spec decision
    /// here is made against it.
    /// </summary>
    private static readonly DeviceModel Device = new()
    {
        Sn = "SN1",
        SFConfig = new SupportedFunctionConfig { ConfigInfo = new FunctionConfigInfo { PlayManager = new PlayManagerConfig() } },
    };

    private static PlayListData Program(WidgetData widget)
    {
        var page = new PageData { Name = "page" };
        page.WidgetContainers.Add(new WidgetContainerData { Uuid = Guid.NewGuid(), Contents = new Contents { Widgets = { widget } } });
        return new PlayListData { Uuid = Guid.NewGuid().ToString(), Name = "show", Width = 1920, Height = 1080, SceneItems = { new SceneData { Uuid = Guid.NewGuid(), Page = page } } };
    }

    private static WidgetData Video(string path, int rotation = 0) =>
        new() { Uuid = Guid.NewGuid(), Name = "video", Type = nameof(MediaTypeEnum.VIDEO), OriginalDataSource = path, RotationAngle = rotation };

    [Fact]
    public void UDiskPreprocessNeed_TellsTranscodeForOverSpecVideo_AndRotateForTurnedVideo()
    {
        var manager = new OverspecManager();
        string big = MediaFiles.Mp4(_folder.Path, "big.mp4", 7680, 4320);
        string small = MediaFiles.Mp4(_folder.Path, "small.mp4", 1920, 1080);

        var transcode = manager.EvaluateUDiskPreprocessNeed(new[] { Program(Video(big)) }, Device);
        var rotate = manager.EvaluateUDiskPreprocessNeed(new[] { Program(Video(small, 90)) }, Device);

        // Traced: the 7680x4320 file needs only transcoding, and the 1920x1080 file turned 90
        // degrees needs only rotation. NeedsPreprocess is true when either one is.
        Assert.Equal((false, true, true), (transcode.NeedsRotate, transcode.NeedsTranscode, transcode.NeedsPreprocess));
        Assert.Equal((true, false, true), (rotate.NeedsRotate, rotate.NeedsTranscode, rotate.NeedsPreprocess));
        var none = manager.EvaluateUDiskPreprocessNeed(new List<PlayListData>(), Device);
        // With nothing to export, the shared None instance comes back rather than a new object.
        Assert.Same(UDiskPreprocessNeed.None, none);
        Assert.False(none.NeedsPreprocess);
    }

    [Fact]
    public void VideoTranscoding_OverSpecVideo_GoesToTheEngineTarget_AndTheNextPublishUsesTheCache()
    {
        string big = MediaFiles.Mp4(_folder.Path, "big.mp4", 7680, 4320);
        string md5 = FileManager.GetMD5WithFilePath(big);
        var first = Video(big);
        var progress = new List<PublishPreprocessProgress>();
        string message = "";

        var code = new OverspecManager().VideoTranscodingProtocolConversion(new List<PlayListData> { Program(first) }, Device, new CancellationTokenSource(), progress.Add, ref message);

        Assert.Equal(OverspecManager.OverSpecCode.Success, code);
        // The converted name begins with the source's MD5 and the asserted target size, and
        // OriginalDataSource moves to that name in the convert folder.
        Assert.StartsWith(md5 + "-2160x3840-", first.DataSource);
        Assert.Equal(CommonFolderHelper.GetVideoConvertPath(first.DataSource, false), first.OriginalDataSource);
        Assert.True(File.Exists(first.OriginalDataSource));
        Assert.Equal((PublishPreprocessPhase.WaitingTranscode, PublishPreprocessPhase.Transcoding, 100d), (progress[0].Phase, progress[^1].Phase, progress[^1].UnifiedProgress));

        // A second widget over the same source ends up on the first run's output with no progress
        // reported, so the earlier result is reused instead of encoded again.
        var second = Video(big);
        progress.Clear();
        code = new OverspecManager().VideoTranscodingProtocolConversion(new List<PlayListData> { Program(second) }, Device, new CancellationTokenSource(), progress.Add, ref message);
        Assert.Equal((OverspecManager.OverSpecCode.Success, first.OriginalDataSource), (code, second.OriginalDataSource));
        Assert.Empty(progress);
    }

    [Fact]
    public void TranscodingGate_HoldsASecondPublishUntilReleased_AndCancelWhileWaitingEndsIt()
    {
        var gate = PublichTaskManager.GetInstance();
        // The returned task is not awaited; this call takes the gate for the test itself.
        gate.WaitForTranscodingAsync(CancellationToken.None);
        try
        {
            var waiter = Task.Run(() => gate.WaitForTranscodingAsync(CancellationToken.None));
            // While the gate is held the waiter stays blocked, and it finishes once the gate is
            // released.
            Assert.False(waiter.Wait(200));
            gate.ReleaseTranscoding();
            Assert.True(waiter.Wait(5000));

            // The gate is held again by the waiter: a publish that is cancelled while waiting stops.
            var video = Video(MediaFiles.Mp4(_folder.Path, "v.mp4", 7680, 4320));
            // The temporary source and the transcoding request, with input from the widget and
            // output in the convert folder, give VideoConvertForCBB a job to run under the
            // already-cancelled token.
            video.TemporiginalDataSource = "pending.mp4";
            video.specMediaTranscodingReJson = new SpecMediaTranscodingReJson { InputFilePath = video.OriginalDataSource, OutputFilePath = CommonFolderHelper.GetVideoConvertPath("pending.mp4", true), mediaInfo = new() };
            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.Equal(OverspecManager.OverSpecCode.Error_TransCodeCancel, new OverspecManager().VideoConvertForCBB(new List<WidgetData> { video }, null, cancelled));
        }
        finally
        {
            // This frees whichever holder remains: the waiter after the first release, or the
            // test's own hold if an assertion failed earlier. The process-wide gate is then free
            // for later tests.
            gate.ReleaseTranscoding();
        }
    }

    [Fact]
    public void PicTranscoding_LargePicture_TakesTheConvertedCopy_SmallPictureStays()
    {
        string large = Png("large.png", 4000, 2400);
        string small = Png("small.png", 800, 600);
        string md5 = FileManager.GetMD5WithFilePath(large, false);
        // A converted copy named by the large picture's MD5 is placed in the convert folder in
        // advance. Its 123 bytes make the FileSize taken from it recognisable.
        string converted = CommonFolderHelper.GetVideoConvertPath(md5 + ".png", false);
        File.WriteAllBytes(converted, new byte[123]);
        var bigPicture = new WidgetData { Type = nameof(MediaTypeEnum.PICTURE), OriginalDataSource = large };
        var smallPicture = new WidgetData { Type = nameof(MediaTypeEnum.PICTURE), OriginalDataSource = small };
        var program = Program(bigPicture);
        program.SceneItems[0].Page.WidgetContainers[0].Contents.Widgets.Add(smallPicture);

        new OverspecManager().PicTranscodingProtocolConversion(new List<PlayListData> { program });

        // The large picture switches to that copy and takes its name and size, while the 800x600
        // picture keeps its path and gets no DataSource.
        Assert.Equal((converted, md5 + ".png", 123L), (bigPicture.OriginalDataSource, bigPicture.DataSource, bigPicture.FileSize.Value));
        Assert.Equal((small, (string)null), (smallPicture.OriginalDataSource, smallPicture.DataSource));
    }

    /// <summary>A transparent PNG of the given size (chunk checksums left zero).</summary>
    private string Png(string name, int width, int height)
    {
        // leaveOpen keeps pixels usable, and leaving the using block flushes the compressed data
        // before pixels.ToArray reads it.
        var pixels = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionLevel.Fastest, true))
        {
            // Each scanline is one filter-type byte plus four bytes per pixel; all zero, every
            // pixel is fully transparent. The same row is written height times.
            var row = new byte[1 + width * 4];
            for (int y = 0; y < height; y++)
            {
                zlib.Write(row);
            }
        }
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        // Header data: width, height, bit depth 8 and colour type 6 (RGBA, matching four bytes per
        // pixel), then compression, filter and interlace methods 0.
        Chunk(png, "IHDR", BigEndian(width).Concat(BigEndian(height)).Concat(new byte[] { 8, 6, 0, 0, 0 }).ToArray());
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        string path = Path.Combine(_folder.Path, name);
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        // The length field counts only the data, not the type name or the trailing checksum slot.
        png.Write(BigEndian(data.Length));
        png.Write(System.Text.Encoding.ASCII.GetBytes(type));
        png.Write(data);
        png.Write(new byte[4]);
    }

    /// <summary>
    /// Most significant byte first: 4000 becomes 00 00 0F A0.
    /// </summary>
    private static byte[] BigEndian(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
}
