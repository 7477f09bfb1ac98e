/*
 * Gives each test its own paths and registry key and runs the setup assembly as a child mono
 * process. Dispose clears ManagedFiles.TestCatalog, deletes the registry subtree and then the
 * folder. Parallel runs are off because TestCatalog is static.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DesktopInkSetup;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temporary folder for one test: an Engine whose paths and registry key all lie under it, and
/// the built setup started as a user starts it, with HOME and TMPDIR pointed into the folder.
/// </summary>
public class Sandbox : IDisposable
{
    /// <summary>
    /// A new Guid for each instance keeps sandboxes from sharing a folder.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "DesktopInkSetup.Tests-" + Guid.NewGuid().ToString("N"));
    public readonly Engine Engine = new Engine { Test = true };
    public static readonly string SetupExe = typeof(Engine).Assembly.Location;
    public readonly System.Text.StringBuilder Errors = new System.Text.StringBuilder();

    public Sandbox()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
        Engine.App = Path.Combine(Dir, "app"); Engine.Data = Path.Combine(Dir, "data"); Engine.Desktop = Path.Combine(Dir, "desktop"); Engine.Menu = Path.Combine(Dir, "menu"); Engine.Auth = Path.Combine(Dir, "auth", "license.json");
        Engine.RegistryName = @"Software\DesktopInkSetupTest\" + Guid.NewGuid().ToString("N");
    }

    public string Home(string path) { return Path.Combine(Dir, path); }

    public Process Start(string exe, string args)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Dir, RedirectStandardError = true };
        // Inherited XDG_ variables are removed, leaving HOME and TMPDIR as the location settings
        // this method gives the child.
        foreach (string key in info.EnvironmentVariables.Keys.Cast<string>().Where(x => x.StartsWith("XDG_")).ToList()) info.EnvironmentVariables.Remove(key);
        info.EnvironmentVariables["HOME"] = Dir; info.EnvironmentVariables["TMPDIR"] = Home("tmp");
        Process p = Process.Start(info); p.ErrorDataReceived += (_, e) => { lock (Errors) Errors.AppendLine(e.Data); }; p.BeginErrorReadLine();
        return p;
    }

    public int Run(string args)
    {
        // The timed wait fails the test after two minutes. The untimed WaitForExit that follows
        // lets the asynchronous stderr reader finish before ExitCode is read.
        using (Process p = Start(SetupExe, args)) { Assert.True(p.WaitForExit(120000), "setup did not exit: " + args); p.WaitForExit(); return p.ExitCode; }
    }

    public void Dispose()
    {
        DesktopInk.ManagedFiles.TestCatalog = null;
        // Passing false means a key that was never created raises no error.
        Registry.CurrentUser.DeleteSubKeyTree(Engine.RegistryName, false);
        Directory.Delete(Dir, true);
    }
}
