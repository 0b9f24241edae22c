/*
 * Round-trips a layout template through LayoutTemplateStore in a temporary folder, and checks how
 * paths are normalised and where a save puts each layout. Each test gets a new folder from the
 * field initialiser. Dispose deletes that folder recursively, so nothing Save writes outlives the
 * test.
 */
using UltraHUD;
using Xunit;

namespace UltraHUD.Tests;

public sealed class LayoutTemplateStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own folder; the
    /// prefix only makes it recognisable under the temp directory.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ultrahud-layouts-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SavedPackageLoadsBackWithItsWidgets()
    {
        var template = LayoutTemplateDefinition.CreateDefault();
        template.Name = "My rack";
        template.Width = 1024;
        template.BackgroundImage = "back.png";
        template.Widgets.Add(new LayoutWidgetDefinition { Kind = "text", BindingKey = "cpu.load", X = 10, Y = 20, UseRawValue = true, Suffix = " %" });
        template.Widgets.Add(new LayoutWidgetDefinition { Kind = "weather", DataSource = "48.2, 16.4", Width = 250 });

        // Rack.json already sits in a folder named Rack, so Save writes it in place and returns
        // the same path.
        var target = Path.Combine(_folder, "Rack", "Rack.json");
        var written = LayoutTemplateStore.Save(target, template);
        var loaded = LayoutTemplateStore.Load(written);

        Assert.Equal(target, written);
        Assert.Equal(("My rack", 1024d, "back.png"), (loaded.Name, loaded.Width, loaded.BackgroundImage));
        // Widgets are compared in order, field by field, as tuples. This includes Id, which the
        // test never sets, so whatever the definition holds must come back unchanged.
        Assert.Equal(template.Widgets.Select(w => (w.Id, w.Kind, w.BindingKey, w.DataSource, w.X, w.Y, w.Width, w.UseRawValue, w.Suffix)),
            loaded.Widgets.Select(w => (w.Id, w.Kind, w.BindingKey, w.DataSource, w.X, w.Y, w.Width, w.UseRawValue, w.Suffix)));
    }

    [Fact]
    public void PathsAreFullAndEveryLayoutIsWrittenIntoItsOwnPackage()
    {
        // Whitespace-only input gives an empty string rather than the current directory. Padded
        // input is trimmed and then made absolute.
        Assert.Equal("", LayoutTemplateStore.NormalizePath("  "));
        Assert.Equal(Path.GetFullPath(Path.Combine("a", "b.json")), LayoutTemplateStore.NormalizePath(" " + Path.Combine("a", "b.json") + " "));

        var packaged = Path.Combine(_folder, "Rack", "Rack.json");
        Assert.Equal(Path.Combine(_folder, "Rack"), LayoutTemplateStore.GetPackageDirectory(packaged));

        // A loose file is not a package: saving moves it into a folder of its name.
        var loose = Path.Combine(_folder, "Loose.json");
        Assert.Equal(Path.Combine(_folder, "Loose"), LayoutTemplateStore.GetPackageDirectory(loose));
        // Save returns the path it actually wrote, which differs from the requested one when the
        // file is moved into its package.
        var written = LayoutTemplateStore.Save(loose, LayoutTemplateDefinition.CreateDefault());
        Assert.Equal(Path.Combine(_folder, "Loose", "Loose.json"), written);
        Assert.True(File.Exists(written));
        Assert.False(File.Exists(loose));
    }
}
