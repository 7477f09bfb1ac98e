/*
 * Runs each user-facing job end to end: a new install clicked through the Wizard, the uninstall
 * review, the installed uninstaller relaunching, a silent update, the self-test, the preview
 * picture and the refusal while the app runs. Engine-level tests set paths on the Sandbox's
 * Engine. Process-level tests start the built setup under mono with HOME inside the sandbox, so
 * home-relative paths such as .local/share/Programs resolve under Dir.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DesktopInk;
using DesktopInkSetup;
using Xunit;

/// <summary>
/// One test for each thing a user starts the setup for, through the wizard, the engine or the
/// built setup as a user starts it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Searches only the wizard's direct child controls, and First throws when nothing matches,
    /// which fails the test.
    /// </summary>
    static T Find<T>(Wizard w, System.Func<T, bool> match) where T : Control { return w.Controls.OfType<T>().First(match); }

    [Fact]
    public void NewInstallThroughWizard()
    {
        using (var s = new Sandbox())
        {
            string root = Path.Combine(s.Dir, "pictures");
            using (var w = new Wizard(s.Engine, false))
            {
                w.Show();
                // The single-line TextBox takes the picture root. The first click moves to a page
                // whose button carries the install label, and the second runs the install and
                // shows the finished text in the first Label.
                Find<TextBox>(w, x => !x.Multiline).Text = root;
                Button next = Find<Button>(w, x => x.Text == "次へ");
                next.PerformClick(); Assert.Equal("新規インストール", next.Text);
                next.PerformClick(); Assert.Equal("完了しました", Find<Label>(w, x => true).Text);
            }
            Assert.All(s.Engine.AppFiles, x => Assert.True(File.Exists(Path.Combine(s.Engine.App, x)), x));
            Assert.Equal(root, new WorkspaceStore(s.Engine.Config).Settings.Root);
            Assert.True(Directory.Exists(Path.Combine(root, "フォルダー1")));
            Assert.All(s.Engine.Links, x => Assert.True(File.Exists(x), x));
        }
    }

    [Fact]
    public void UninstallReviewListsTrackedImages()
    {
        using (var s = new Sandbox())
        {
            s.Engine.Install(Path.Combine(s.Dir, "pictures"), false);
            string image = Path.Combine(new WorkspaceStore(s.Engine.Config).RequireTarget(), "drawing.png");
            File.WriteAllText(image, "ink");
            // TestCatalog is pointed at the sandbox catalog before Track, so the image is recorded
            // where the wizard reads it. Sandbox.Dispose sets it back to null.
            ManagedFiles.TestCatalog = s.Engine.Catalog; ManagedFiles.Track(image);
            using (var w = new Wizard(s.Engine, true))
            {
                w.Show();
                Find<CheckBox>(w, x => x.Text.StartsWith("記録を確認できる画像")).Checked = true;
                Find<Button>(w, x => x.Text == "次へ").PerformClick();
                string review = Find<TextBox>(w, x => x.Multiline).Text;
                Assert.Contains(image, review); Assert.Contains(s.Engine.App, review); Assert.Contains(s.Engine.Auth, review);
            }
        }
    }

    /// <summary>
    /// A process that exits during the /proc scan makes this read throw IOException, which counts
    /// as an empty command line.
    /// </summary>
    static string Cmdline(string proc) { try { return File.ReadAllText(Path.Combine(proc, "cmdline")); } catch (IOException) { return ""; } }

    [Fact]
    public void InstalledUninstallerRestartsFromTempCopy()
    {
        using (var s = new Sandbox())
        {
            string uninstaller = s.Home(".local/share/Programs/DesktopInk/Uninstall.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(uninstaller)); File.Copy(Sandbox.SetupExe, uninstaller);
            using (Process p = s.Start(uninstaller, "")) Assert.True(p.WaitForExit(60000));
            string copy = Directory.GetFiles(s.Home("tmp"), "DesktopInk-Maintenance-*.exe").Single();
            // Looks for a numeric /proc entry whose command line names the temp copy, so this test
            // runs only on Linux. Single fails if zero or several processes match.
            string started = Directory.GetDirectories("/proc").Single(x => Path.GetFileName(x).All(char.IsDigit) && Cmdline(x).Contains(copy));
            Assert.Contains("--uninstall", Cmdline(started));
            // The relaunched copy is still alive after the started uninstaller exited, so the test
            // kills it.
            using (Process p = Process.GetProcessById(int.Parse(Path.GetFileName(started)))) p.Kill();
        }
    }

    [Fact]
    public void SilentUpdateOverOlderCopy()
    {
        using (var s = new Sandbox())
        {
            string app = s.Home(".local/share/Programs/DesktopInk");
            Directory.CreateDirectory(app); File.WriteAllText(Path.Combine(app, "DesktopInk.exe"), "1.1.4 without edition.xml");
            // Waiting for true to finish leaves gone holding the id of a process that has already
            // exited, so --wait-pid has nothing to wait for.
            int gone; using (Process p = Process.Start("true")) { p.WaitForExit(); gone = p.Id; }
            Assert.Equal(0, s.Run("--update --wait-pid " + gone));
            Assert.StartsWith("SUCCESS 1.3.7", File.ReadAllText(s.Home(".local/share/DesktopInk/last-update.txt")));
            Assert.True(File.Exists(Path.Combine(app, "edition.xml")));
            Assert.False(File.Exists(s.Home("Desktop/DesktopInk.lnk")));
        }
    }

    [Fact]
    public void SelfTestPasses()
    {
        using (var s = new Sandbox())
        {
            Assert.Equal(0, s.Run("--self-test"));
            Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(s.Dir, "installer-test-result.txt")));
            // A working folder where the result can't be written: exit code 1, and no crash.
            File.Delete(Path.Combine(s.Dir, "installer-test-result.txt")); Directory.CreateDirectory(Path.Combine(s.Dir, "installer-test-result.txt"));
            Assert.Equal(1, s.Run("--self-test"));
            Assert.DoesNotContain("Unhandled Exception", s.Errors.ToString());
        }
    }

    [Fact]
    public void PreviewSavesWizardPicture()
    {
        using (var s = new Sandbox())
        {
            Assert.Equal(0, s.Run("--preview"));
            // The saved picture must match the size of a Wizard shown here in the test process.
            using (var picture = new Bitmap(Path.Combine(s.Dir, "setup-preview.png")))
            using (var w = new Wizard(s.Engine, false)) { w.Show(); Assert.Equal(w.Size, picture.Size); }
        }
    }

    [Fact]
    public void RunningAppBlocksSetup()
    {
        using (var s = new Sandbox())
        {
            s.Engine.Install(Path.Combine(s.Dir, "pictures"), false);
            // Mono names a process after its runtime binary, so the stand-in app runs under a copy
            // of the runtime named DesktopInk, the name the app's process has on Windows.
            string runtime = Path.Combine(s.Dir, "DesktopInk");
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, runtime);
            using (Process app = Process.Start(new ProcessStartInfo(runtime, "\"" + Path.Combine(s.Engine.App, "DesktopInk.exe") + "\"") { UseShellExecute = false }))
            {
                try
                {
                    IOException refused = null;
                    // Polls up to 50 times at 100 ms, about five seconds, until the started
                    // process is seen. The loop stops at the first IOException from Busy, and if
                    // none comes, refused stays null and the assertion below fails.
                    for (int i = 0; i < 50 && refused == null; i++) { try { new Engine().Busy(); Thread.Sleep(100); } catch (IOException e) { refused = e; } }
                    Assert.StartsWith("起動中のDesktopInk", refused.Message);
                    // The refusal must leave the running app alone.
                    Assert.False(app.HasExited);
                }
                finally { app.Kill(); app.WaitForExit(); }
            }
        }
    }
}
