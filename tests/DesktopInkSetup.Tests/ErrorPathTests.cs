/*
 * Checks three refusals. Install is refused when the data folder is a symbolic link, or when a
 * desktop shortcut of the same name points elsewhere, and RequireTarget is refused once the target
 * folder is deleted. Each test runs in its own Sandbox and asserts an IOException, with nothing
 * written where the refused call would have written.
 */
using System.Diagnostics;
using System.IO;
using DesktopInk;
using Xunit;

/// <summary>
/// The refusals that the jobs rest on: each leaves what was there as it was.
/// </summary>
public class ErrorPathTests
{
    [Fact]
    public void InstallRefusesLinkedDataFolder()
    {
        using (var s = new Sandbox())
        {
            string real = Path.Combine(s.Dir, "real");
            Directory.CreateDirectory(real);
            // ln -s turns Data into a link to real, and waiting for exit makes sure the link
            // exists before Install runs.
            using (Process ln = Process.Start("ln", "-s \"" + real + "\" \"" + s.Engine.Data + "\"")) ln.WaitForExit();
            var e = Assert.Throws<IOException>(() => s.Engine.Install(Path.Combine(s.Dir, "pictures"), true));
            Assert.Equal("リンクされた保存先にはインストールできません。", e.Message);
            Assert.False(Directory.Exists(s.Engine.App));
            // real staying empty shows Install wrote nothing through the link before it refused.
            Assert.Empty(Directory.GetFileSystemEntries(real));
        }
    }

    [Fact]
    public void InstallRefusesForeignShortcut()
    {
        using (var s = new Sandbox())
        {
            Directory.CreateDirectory(s.Engine.Desktop);
            File.WriteAllText(s.Engine.Links[0], "/elsewhere/other.exe\n/elsewhere\n");
            var e = Assert.Throws<IOException>(() => s.Engine.Install(Path.Combine(s.Dir, "pictures"), true));
            Assert.StartsWith("同名の別ショートカットがあります", e.Message);
            Assert.Equal("/elsewhere/other.exe\n/elsewhere\n", File.ReadAllText(s.Engine.Links[0]));
            Assert.False(Directory.Exists(s.Engine.App));
        }
    }

    [Fact]
    public void RequireTargetRefusesMissingFolder()
    {
        using (var s = new Sandbox())
        {
            var store = new WorkspaceStore(s.Engine.Config);
            store.Initialize(Path.Combine(s.Dir, "pictures"));
            Directory.Delete(store.RequireTarget(), true);
            Assert.Throws<IOException>(() => new WorkspaceStore(s.Engine.Config).RequireTarget());
        }
    }
}
