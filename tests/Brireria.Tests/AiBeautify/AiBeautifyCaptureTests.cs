using System.IO;
using AppPreviewCore;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Xunit;

namespace Brireria.Tests.AiBeautify;

/// <summary>The page image of a beautified page captured from the renderer's open editor (apppreviewcore stand-in).</summary>
public class AiBeautifyCaptureTests
{
    [Fact]
    public void CapturePng_FromTheOpenEditorOfThatPage_ReturnsTheExportedPng_AndRefusesAnotherPage()
    {
        using var host = new AiBeautifyHtmlEditorHost();
        var bridge = new AiBeautifySessionCaptureBridge(host, "preview");
        PreviewWidgets.OpenCefWebEditor("session-1", "page-1");
        try
        {
            string png = bridge.CapturePng("pl-1", "page-1", CancellationToken.None);

            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]);
            File.Delete(png);
            Assert.Throws<InvalidOperationException>(() => bridge.CapturePng("pl-1", "page-2", CancellationToken.None));
        }
        finally
        {
            PreviewWidgets.CloseCefWebEditor();
        }
    }
}
