using CalsaVel.Lordedor.UnifiedExplorer;
using Xunit;

namespace CalsaVel.Tests.UnifiedExplorer;

/// <summary>
/// Copying a folder into another, as the explorer's disk items do on Paste. (The items themselves
/// build WPF menus when their class is first used, so they can't run here.)
/// </summary>
public class ExplorerActionsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("explorer-copy").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void CopyDirectory_CopiesTheTreeAndRefusesToOverwrite()
    {
        var source = Path.Combine(_dir, "source");
        Directory.CreateDirectory(Path.Combine(source, "deeper"));
        File.WriteAllText(Path.Combine(source, "a.mp4"), "clip");
        File.WriteAllText(Path.Combine(source, "deeper", "b.wav"), "wave");
        var target = Path.Combine(_dir, "target", "source");

        ExplorerActions.CopyDirectory(source, target, true);

        Assert.Equal("clip", File.ReadAllText(Path.Combine(target, "a.mp4")));
        Assert.Equal("wave", File.ReadAllText(Path.Combine(target, "deeper", "b.wav")));
        Assert.True(File.Exists(Path.Combine(source, "deeper", "b.wav")));

        var flat = Path.Combine(_dir, "flat");
        ExplorerActions.CopyDirectory(source, flat, false);
        Assert.True(File.Exists(Path.Combine(flat, "a.mp4")));
        Assert.False(Directory.Exists(Path.Combine(flat, "deeper")));

        File.WriteAllText(Path.Combine(target, "a.mp4"), "kept");
        Assert.Throws<IOException>(() => ExplorerActions.CopyDirectory(source, target, true));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "a.mp4")));
    }
}
