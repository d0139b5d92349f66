/*
 * Checks that PreviewManager accepts a selection only for a registered container in the current
 * generation, and that DisposeAll clears the registry and moves the generation on by one.
 */
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Program.qt;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>The editor's preview registry, which the canvas selection checks before applying a late frame.</summary>
public class PreviewRegistryTests
{
    [Fact]
    public void PreviewRegistry_DisposeAll_RejectsSelectionsOfTheGenerationBefore()
    {
        var data = new WidgetContainerData { Uuid = Guid.NewGuid() };
        var preview = new ContainerPreview(data);
        string id = data.Uuid.ToString();
        PreviewManager.Instance.AddContainerPreview(id, preview);
        long generation = PreviewManager.Instance.Generation;

        // A registered id passes; an id never added fails with the same generation.
        Assert.True(PreviewManager.Instance.CanApplySelection(generation, id));
        Assert.False(PreviewManager.Instance.CanApplySelection(generation, Guid.NewGuid().ToString()));

        PreviewManager.Instance.DisposeAll();

        // The old generation is now refused even for the id that passed before.
        Assert.False(PreviewManager.Instance.CanApplySelection(generation, id));
        Assert.Null(PreviewManager.Instance.GetContainerPreview(id));
        Assert.Equal(generation + 1, PreviewManager.Instance.Generation);
    }
}
